namespace Oblatix.ManicTime.Server;

/// <summary>
/// A failure of the server's own rules, as opposed to bad input.
/// </summary>
public class ServerException(string message) : Exception(message);
