// Stand-in for the hidden string and number table: the table is not part of this source, so every
// read throws and the code that needs it cannot run.
using System;

internal static class ResourceStrings
{
    public static string ymc(int id) => throw new NotSupportedException("The resource string table is not available.");

    public static string Get(int id) => throw new NotSupportedException("The resource string table is not available.");
}

internal static class StateCodes
{
    public static int ymi(int id) => throw new NotSupportedException("The state code table is not available.");
}

internal static class LogMessages
{
    public static string wpc => throw new NotSupportedException("The log message table is not available.");

    public static string wpd => throw new NotSupportedException("The log message table is not available.");
}
