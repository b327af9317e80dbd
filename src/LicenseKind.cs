/// <summary>
/// Distinguishes Free from Licensed; as value 0, Free is the default.
/// </summary>
internal enum LicenseKind
{
    Free,
    Licensed
}
