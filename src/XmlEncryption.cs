/*
 * Encrypts and decrypts serialized XML elements with AES, using a process-wide key and IV held in
 * static fields. SetKey and SetIv must both be called before EncryptXml or DecryptXml, which
 * otherwise throw InvalidOperationException. Data can only be read back with the same key and IV
 * that wrote it.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Xml.Linq;

internal static class XmlEncryption
{
    /// <summary>
    /// The delegates return the exact arrays passed in, so later changes to those arrays' contents
    /// show up in later calls.
    /// </summary>
    private static Func<byte[]>? _getAesKey;
    private static Func<byte[]>? _getAesIv;

    internal static void SetKey(byte[] aesKey)
    {
        _getAesKey = () => aesKey;
    }

    internal static void SetIv(byte[] aesIv)
    {
        _getAesIv = () => aesIv;
    }

    /// <summary>
    /// Serializes XML and encrypts it.
    /// </summary>
    /// <param name="element">XML element.</param>
    /// <returns>Returns encrypted data.</returns>
    public static byte[] EncryptXml(XElement element)
    {
        if (_getAesKey == null || _getAesIv == null)
        {
            throw new InvalidOperationException("AesKey or AesIv not set.");
        }

        var encrypted = Array.Empty<byte>();
        // Aes.Create defaults to CBC mode with PKCS7 padding, so the output is the XML bytes
        // rounded up to a multiple of 16; for example, 100 bytes become 112.
        using (Aes aes = Aes.Create())
        using (ICryptoTransform encryptor = aes.CreateEncryptor(_getAesKey(), _getAesIv()))
        using (var ms = new MemoryStream())
        using (var streamToWrite = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
        {
            element.Save(streamToWrite);
            // FlushFinalBlock writes the padded last block, and the output would be cut short
            // without it.
            streamToWrite.FlushFinalBlock();
            ms.Position = 0;
            encrypted = ms.ToArray();
        }

        return encrypted;
    }

    /// <summary>
    /// Decrypts XML element.
    /// </summary>
    /// <param name="encryptedData">XML element encrypted data.</param>
    /// <returns>Returns decrypted XML element.</returns>
    public static XElement DecryptXml(byte[] encryptedData)
    {
        if (_getAesKey == null || _getAesIv == null)
        {
            throw new InvalidOperationException("AesKey or AesIv not set.");
        }

        XElement xml;

        using (Aes aes = Aes.Create())
        using (ICryptoTransform decryptor = aes.CreateDecryptor(_getAesKey(), _getAesIv()))
        using (var messageStream = new MemoryStream())
        using (var streamWriter = new CryptoStream(messageStream, decryptor, CryptoStreamMode.Write))
        {
            // A wrong key or damaged data can throw a CryptographicException at FlushFinalBlock;
            // FileXmlRepository catches it and deletes the file.
            streamWriter.Write(encryptedData);
            streamWriter.FlushFinalBlock();
            // The stream is rewound so that XElement.Load reads the plaintext from its start.
            messageStream.Position = 0;
            xml = XElement.Load(messageStream);
        }

        return xml;
    }
}
