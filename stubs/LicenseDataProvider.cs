// Stand-in for the licence service, which is not part of this source: it knows no licence, so every
// check refuses.

/// <summary>
/// Looks up licence terms for a registered holder; this stand-in finds none.
/// </summary>
internal class LicenseDataProvider
{
    public LicenseTerms Validate(string name, string email) => null;

    public LicenseTerms FindTerms(string name, string email) => null;
}
