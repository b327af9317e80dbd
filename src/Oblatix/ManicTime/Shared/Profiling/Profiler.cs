using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Oblatix.ManicTime.Shared.Profiling;

/// <summary>
/// Times a piece of work as an activity that tracing (Application Insights among others) records;
/// nothing is made while nobody listens.
/// </summary>
public static class Profiler
{
   private static readonly ActivitySource Source = new("Oblatix.ManicTime.Server");

   public static IDisposable Task([CallerMemberName] string name = "", string description = null)
   {
      var activity = Source.StartActivity(name);
      activity?.SetTag("description", description);
      return activity;
   }
}
