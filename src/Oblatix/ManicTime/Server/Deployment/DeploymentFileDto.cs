using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Deployment;

/// <summary>
/// The settings file clients are deployed with; _override tells a client whether its own settings
/// may replace these.
/// </summary>
public class DeploymentFileDto
{
    public ClientSettingsServerDto Server { get; set; }
    public string _override { get; set; }
}

public static class DeploymentFileDtoExtensions
{
    private const string DeploymentContentKey = "DeploymentContent";

    /// <summary>
    /// The stored deployment content, or null.
    /// </summary>
    public static DeploymentFileDto GetDeploymentContent(this IGlobalAppSettingsSnapshot settings) =>
        settings.Get<DeploymentFileDto>(DeploymentContentKey);

    /// <summary>
    /// With hideSecrets the client password is removed, so the content can be shown; without, it
    /// stays for checking the client account.
    /// </summary>
    public static void PrepareSecrets(DeploymentFileDto deploymentFile, bool hideSecrets)
    {
        if (hideSecrets && deploymentFile?.Server != null)
        {
            deploymentFile.Server.Password = null;
        }
    }
}

[JsonConverter(typeof(StringEnumConverter))]
public enum ClientValidStatus
{
    Invalid,
    Locked,
    Valid
}
