/// <summary>
/// A resolved licence: its holder and the terms the licence service gave. Free has no terms and so
/// no seat limit.
/// </summary>
internal record LicenseData(LicenseHolder Holder, LicenseTerms Terms)
{
    public static readonly LicenseData Free = new(LicenseHolder.Empty, null);

    public int? UserCount => Terms?.SeatCount;

    public int? ActiveUsers => Terms?.SeatCount;
}
