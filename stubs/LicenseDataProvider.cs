// Stand-in for the licence service, which is not part of this source: it knows no licence and grants
// no trial seat, so every check refuses.

/// <summary>
/// Looks up licence terms for a registered holder; this stand-in finds none.
/// </summary>
public class LicenseDataProvider
{
    internal LicenseTerms Validate(string name, string email) => null;

    internal LicenseTerms FindTerms(string name, string email) => null;

    /// <summary>
    /// The users a trial registered to the hardware key may have: none.
    /// </summary>
    public int AllowedUsers(string hardwareKey) => 0;
}
