using System.Reflection;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Shared.Mediator;

/// <summary>
/// Finds UI request types by name: every class marked with UiRequestAttribute in the loaded
/// assemblies, keyed by its type name, ignoring case.
/// </summary>
public class RequestTypeCache
{
   private readonly Lazy<Dictionary<string, Type>> _types = new(() => AppDomain.CurrentDomain.GetAssemblies()
      .Where(a => !a.IsDynamic)
      .SelectMany(GetLoadableTypes)
      .Where(t => t.GetCustomAttribute<UiRequestAttribute>(false) != null)
      .ToDictionary(t => t.Name, StringComparer.OrdinalIgnoreCase));

   // An assembly whose dependencies are missing still gives the types that did load.
   private static IEnumerable<Type> GetLoadableTypes(Assembly assembly)
   {
      try
      {
         return assembly.GetTypes();
      }
      catch (ReflectionTypeLoadException ex)
      {
         return ex.Types.OfType<Type>();
      }
   }

   public Type? GetType(string requestName)
   {
      return _types.Value.GetValueOrDefault(requestName);
   }
}
