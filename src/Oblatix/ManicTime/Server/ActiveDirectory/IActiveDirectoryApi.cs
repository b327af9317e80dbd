namespace Oblatix.ManicTime.Server.ActiveDirectory;

/// <summary>
/// The directory service of a Windows server; registered only on Windows.
/// </summary>
public interface IActiveDirectoryApi;
