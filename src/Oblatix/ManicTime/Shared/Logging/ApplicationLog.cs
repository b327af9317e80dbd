using System.Diagnostics;

namespace Oblatix.ManicTime.Shared.Logging;

/// <summary>
/// The log of code that has no logger of its own: .NET tracing.
/// </summary>
public static class ApplicationLog
{
   public static void WriteInfo(string message) => Trace.TraceInformation(message);

   public static void WriteError(Exception exception) => Trace.TraceError(exception.ToString());
}
