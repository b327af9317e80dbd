using Newtonsoft.Json;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>
/// The settings handed to clients; Global is the JSON text of the settings every client gets.
/// </summary>
public record ClientSettings(string Global = null);

/// <summary>
/// The typed form of ClientSettings.Global.
/// </summary>
public class ClientSettingsFull
{
    public ClientSettingsLicensingDto Licensing { get; set; }
}

public class ClientSettingsLicensingDto
{
    public string License { get; set; }
}

public static class ClientSettingsExtensions
{
    private const string ClientSettingsKey = "ClientSettings";

    public static ClientSettings GetClientSettings(this IGlobalAppSettingsSnapshot settings)
    {
        return settings.Get<ClientSettings>(ClientSettingsKey) ?? new ClientSettings();
    }

    public static void SetClientSettings(this IGlobalAppSettingsUpdater settings, ClientSettings clientSettings)
    {
        settings.Set(ClientSettingsKey, clientSettings);
    }

    /// <summary>
    /// Null when no global client settings are stored.
    /// </summary>
    public static ClientSettingsFull DeserializeGlobal(this ClientSettings clientSettings)
    {
        return clientSettings.Global == null ? null : JsonConvert.DeserializeObject<ClientSettingsFull>(clientSettings.Global);
    }
}
