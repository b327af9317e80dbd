/*
 * Implements IActiveDirectoryApi with no members of its own, and is marked as supported only on
 * Windows.
 */
using System.Runtime.Versioning;

namespace Oblatix.ManicTime.Server.ActiveDirectory;

[SupportedOSPlatform("windows")]
public class WindowsActiveDirectoryApi : IActiveDirectoryApi;
