/// <summary>
/// How SettingsCrypto writes bytes as text.
/// </summary>
internal enum EncodingFormat
{
    Hex,
    Base32
}
