/*
 * Reads the licensing entry from the global client settings and parses it into a holder. A free
 * holder returns the shared free data at once, while a licensed holder's name and email go to the
 * data provider for validation. Resolve returns null when nothing is stored or validation returns
 * null, and ReadSafe also turns any exception into null.
 */
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared.AppSettings;

internal class LicenseResolver
{
	private readonly GlobalAppSettings m_settingsApi;
	private readonly LicenseDataProvider _validator;

	public LicenseResolver(
		GlobalAppSettings settingsApi,
		LicenseDataProvider validator)
	{
		m_settingsApi = settingsApi;
		_validator = validator;
	}

	public LicenseData Resolve()
	{
		var clientSettings = m_settingsApi
			.GetSnapshotForGlobalScope()
			.GetClientSettings()
			.DeserializeGlobal();
		var licensing = clientSettings?.Licensing;
		LicensingGuard.Check(licensing);

		var license = LicenseHolder.Parse(licensing?.License);
		if (license is null)
			return null;

		if (license.Kind == LicenseKind.Free)
			return LicenseData.Free;

		// A null result from the provider means the stored license is not accepted, so no data is
		// returned.
		var check = _validator.Validate(license.Name, license.Email);
		return check is null
			? null
			: new LicenseData(license, check);
	}

	/// <summary>
	/// Resolve, with null instead of any failure.
	/// </summary>
	public LicenseData ReadSafe()
	{
		try
		{
			return Resolve();
		}
		catch (Exception)
		{
			return null;
		}
	}
}
