namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>
/// The server a client reports to, and the password of the client's account there.
/// </summary>
public class ClientSettingsServerDto
{
    public string Url { get; set; }
    public string Password { get; set; }
}
