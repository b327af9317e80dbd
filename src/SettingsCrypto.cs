/*
 * Helper routines for protecting application settings. They convert bytes to and from text (hex
 * groups, a 32-symbol alphabet, and Base64 XML elements), write and read RSA keys as XML, create
 * an RSA provider, and sign data through SHA-1 hashes. They also wrap a symmetric key and IV with
 * RSA, encrypt a Hashtable of settings as XML through a CryptoStream, read a setting from an
 * embedded resource, delete files, and hash data. Output from each encoder, ExportEncryptedKey and
 * EncryptSettings must be fed back to its matching decoder with the same format, RSA key or
 * symmetric Key/IV. The two static flags are the only shared state. Defining TRACE keeps the
 * Trace.WriteLine call in LogTrace compiled in.
 */
#define TRACE
using System;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

internal static class SettingsCrypto
{
    /// <summary>
    /// When true, DeleteFileIfExists traces delete errors instead of rethrowing them.
    /// </summary>
    private static bool logDeleteFailures = StateCodes.ymi(2) != 0;
    /// <summary>
    /// When true, CreateRsaProvider skips the plain constructor and goes straight to the CSP path,
    /// which only Windows allows.
    /// </summary>
    private static bool preferCspProvider = StateCodes.ymi(0) != 0;
    public static bool LogDeleteFailures
    {
        get
        {
            return logDeleteFailures;
        }
        set
        {
            logDeleteFailures = value;
        }
    }
    public static bool PreferCspProvider
    {
        get
        {
            return preferCspProvider;
        }
        set
        {
            preferCspProvider = value;
        }
    }
    /// <summary>
    /// A null value uses a fixed start value instead of a hash. Taking the remainder before
    /// Math.Abs keeps the magnitude below the divisor, so Abs never sees int.MinValue and cannot
    /// overflow. A negative hash still gives a non-negative key. Invariant-culture formatting makes
    /// the text the same under every locale.
    /// </summary>
    public static string BucketKey(string value)
    {
        int c = value == null ? StateCodes.ymi(0) : ComputeStringHash(value);
        c = Math.Abs(c % StateCodes.ymi(25));
        return c.ToString(CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Returns a copy of value without any character found in charactersToRemove. A null value
    /// gives null and an empty value gives an empty string, but charactersToRemove itself must not
    /// be null.
    /// </summary>
    public static string StripCharacters(string value, string charactersToRemove)
    {
        if (value == null)
        {
            return null;
        }
        StringBuilder stringBuilder = new StringBuilder();
        string text = value;
        for (int num = StateCodes.ymi(0); num < text.Length; num += StateCodes.ymi(2))
        {
            char c2 = text[num];
            if (charactersToRemove.IndexOf(c2, StateCodes.ymi(0)) < StateCodes.ymi(0))
            {
                stringBuilder.Append(c2);
            }
        }
        return stringBuilder.ToString();
    }
    public static byte[] ReadBase64Element(XmlReader reader)
    {
        string text = reader.ReadElementString();
        // The stripped character set is removed before decoding, so content with those characters
        // in it still decodes. What remains must be valid Base64, or FormatException is thrown.
        return Convert.FromBase64String(StripCharacters(text, ResourceStrings.ymc(13186)));
    }
    public static byte[] ReadBase64Element(XmlReader reader, string elementName)
    {
        // Same as the overload above, except the reader must be positioned on an element with the
        // given name.
        string text = reader.ReadElementString(elementName);
        return Convert.FromBase64String(StripCharacters(text, ResourceStrings.ymc(13199)));
    }
    public static void WriteBase64Element(XmlWriter writer, string elementName, byte[] data)
    {
        writer.WriteElementString(elementName, Convert.ToBase64String(data));
    }
    /// <summary>
    /// Writes one wrapper element holding the public modulus and exponent, then the private CRT
    /// parts and D only when includePrivateParameters is set. Asking for private parameters from a
    /// key that has none makes ExportParameters throw. ReadRsaKey reads this layout back.
    /// </summary>
    public static void WriteRsaKey(RSACryptoServiceProvider rsa, XmlWriter writer, string elementName, bool includePrivateParameters)
    {
        RSAParameters rSAParameters = rsa.ExportParameters(includePrivateParameters);
        writer.WriteStartElement(elementName);
        WriteBase64Element(writer, ResourceStrings.ymc(12413), rSAParameters.Modulus);
        WriteBase64Element(writer, ResourceStrings.ymc(12404), rSAParameters.Exponent);
        if (includePrivateParameters)
        {
            WriteBase64Element(writer, ResourceStrings.ymc(12389), rSAParameters.P);
            WriteBase64Element(writer, ResourceStrings.ymc(12392), rSAParameters.Q);
            WriteBase64Element(writer, ResourceStrings.ymc(12373), rSAParameters.DP);
            WriteBase64Element(writer, ResourceStrings.ymc(12394), rSAParameters.DQ);
            WriteBase64Element(writer, ResourceStrings.ymc(12391), rSAParameters.InverseQ);
            WriteBase64Element(writer, ResourceStrings.ymc(12368), rSAParameters.D);
        }
        writer.WriteEndElement();
    }
    /// <summary>
    /// Children may come in any order. Each recognised name fills one RSAParameters field, and any
    /// other child aborts with InvalidOperationException before anything is imported. Fields whose
    /// elements are absent stay null. The key is imported only after the closing tag is consumed.
    /// </summary>
    public static void ReadRsaKey(RSACryptoServiceProvider rsa, XmlReader reader, string elementName)
    {
        RSAParameters parameters = default(RSAParameters);
        reader.ReadStartElement(elementName);
        // Each branch ends in continue because ReadBase64Element moves the reader past the element
        // it read. The loop then tests the next sibling, and stops at the parent's end tag.
        while (reader.IsStartElement())
        {
            string text = reader.Name;
            if (text != null)
            {
                int length = text.Length;
                if (length <= StateCodes.ymi(18))
                {
                    // Names of this length are matched on their first character alone, with no
                    // full string comparison. Any name of this length that starts with one of the
                    // checked characters is taken as that parameter.
                    if (length == StateCodes.ymi(2))
                    {
                        char first = text[StateCodes.ymi(0)];
                        if (first == StateCodes.ymi(15))
                        {
                            parameters.D = ReadBase64Element(reader);
                            continue;
                        }
                        if (first == StateCodes.ymi(13))
                        {
                            parameters.P = ReadBase64Element(reader);
                            continue;
                        }
                        if (first == StateCodes.ymi(28))
                        {
                            parameters.Q = ReadBase64Element(reader);
                            continue;
                        }
                    }
                    else if (length == StateCodes.ymi(18))
                    {
                        // Here the character is only a cheap pre-filter. The full string
                        // comparison decides.
                        char second = text[StateCodes.ymi(2)];
                        if (second == StateCodes.ymi(13) && text == ResourceStrings.ymc(12289))
                        {
                            parameters.DP = ReadBase64Element(reader);
                            continue;
                        }
                        if (second == StateCodes.ymi(28) && text == ResourceStrings.ymc(12528))
                        {
                            parameters.DQ = ReadBase64Element(reader);
                            continue;
                        }
                    }
                }
                else if (length == StateCodes.ymi(7))
                {
                    if (text == ResourceStrings.ymc(12335))
                    {
                        parameters.Modulus = ReadBase64Element(reader);
                        continue;
                    }
                }
                else if (length == StateCodes.ymi(16))
                {
                    char first = text[StateCodes.ymi(0)];
                    if (first == StateCodes.ymi(26) && text == ResourceStrings.ymc(12311))
                    {
                        parameters.Exponent = ReadBase64Element(reader);
                        continue;
                    }
                    if (first == StateCodes.ymi(27) && text == ResourceStrings.ymc(12312))
                    {
                        parameters.InverseQ = ReadBase64Element(reader);
                        continue;
                    }
                }
            }
            // Reached for a name no branch accepted, including a null name, because every
            // successful branch continues the loop.
            throw new InvalidOperationException(string.Format(ResourceStrings.ymc(12519), reader.Name));
        }
        reader.ReadEndElement();
        rsa.ImportParameters(parameters);
    }
    /// <summary>
    /// Each byte is formatted with the same format string under the invariant culture. A separator
    /// is added before every group boundary except the first position, so the text never starts
    /// with one. A null array throws.
    /// </summary>
    public static string ToHexString(byte[] data)
    {
        StringBuilder stringBuilder = new StringBuilder();
        for (int i = StateCodes.ymi(0); i < data.Length; i += StateCodes.ymi(2))
        {
            if (i > StateCodes.ymi(0) && i % StateCodes.ymi(18) == 0)
            {
                stringBuilder.Append(ResourceStrings.ymc(12588));
            }
            stringBuilder.Append(data[i].ToString(ResourceStrings.ymc(12590), CultureInfo.InvariantCulture));
        }
        return stringBuilder.ToString();
    }
    public static byte[] FromHexString(string value)
    {
        // Separators are stripped first. A null value stays null and fails the length check, so it
        // throws the same FormatException as text with an incomplete final chunk.
        string text = StripCharacters(value, ResourceStrings.ymc(12585));
        if (text == null || text.Length % StateCodes.ymi(18) != 0)
        {
            throw new FormatException(ResourceStrings.ymc(12551));
        }
        byte[] array = new byte[text.Length / StateCodes.ymi(18)];
        int position = StateCodes.ymi(0);
        // index advances by one byte while position advances by one chunk. The divisibility check
        // above guarantees the array is filled exactly when position reaches the end. Each chunk
        // is parsed with a NumberStyles value taken from StateCodes.
        for (int index = StateCodes.ymi(0); position < text.Length; index += StateCodes.ymi(2))
        {
            string pair = text.Substring(position, StateCodes.ymi(18));
            array[index] = byte.Parse(pair, (NumberStyles)StateCodes.ymi(29), CultureInfo.InvariantCulture);
            position += StateCodes.ymi(18);
        }
        return array;
    }
    /// <summary>
    /// Emits one alphabet symbol per iteration. bitOffset tracks where the next symbol starts
    /// relative to the current byte. In the first branch, the symbol spans a byte boundary: it
    /// takes the remaining bits of the current byte and, if another byte follows, fills the rest
    /// from it. In the second branch, the symbol ends exactly at the byte's end, so the byte is
    /// consumed. In the third, it lies inside the current byte, which is not consumed. Empty input
    /// gives an empty string.
    /// </summary>
    public static string ToBase32String(byte[] data)
    {
        StringBuilder stringBuilder = new StringBuilder();
        int bitOffset = StateCodes.ymi(30);
        int index = StateCodes.ymi(0);
        while (index < data.Length)
        {
            byte value;
            if (bitOffset > StateCodes.ymi(16))
            {
                value = (byte)(data[index++] >> (bitOffset - StateCodes.ymi(30) & StateCodes.ymi(31)));
                if (index != data.Length)
                {
                    value = (byte)((byte)(data[index] << (StateCodes.ymi(32) - bitOffset & StateCodes.ymi(31))) >> StateCodes.ymi(20) | value);
                }
                bitOffset -= StateCodes.ymi(20);
            }
            else if (bitOffset == StateCodes.ymi(16))
            {
                value = (byte)(data[index++] >> StateCodes.ymi(20));
                bitOffset -= StateCodes.ymi(20);
            }
            else
            {
                value = (byte)((byte)(data[index] << (StateCodes.ymi(16) - bitOffset & StateCodes.ymi(31))) >> StateCodes.ymi(20));
                bitOffset += StateCodes.ymi(30);
            }
            stringBuilder.Append(ResourceStrings.ymc(12682)[value]);
            // A separator character is appended whenever the next length reaches a multiple of the
            // group size. A separator left at the very end is removed after the loop, so groups
            // only ever sit between symbols.
            int length = stringBuilder.Length + StateCodes.ymi(2);
            if (length > StateCodes.ymi(0) && length % StateCodes.ymi(30) == 0)
            {
                stringBuilder.Append((char)StateCodes.ymi(33));
            }
        }
        if (stringBuilder.Length > StateCodes.ymi(0) && stringBuilder[stringBuilder.Length - StateCodes.ymi(2)] == StateCodes.ymi(33))
        {
            stringBuilder.Remove(stringBuilder.Length - StateCodes.ymi(2), StateCodes.ymi(2));
        }
        return stringBuilder.ToString();
    }
    public static byte[] FromBase32String(string value)
    {
        // A null value passes through StripCharacters as null and then throws
        // NullReferenceException at ToUpper. Uppercasing lets lowercase input decode against the
        // alphabet.
        value = StripCharacters(value, ResourceStrings.ymc(14003));
        value = value.ToUpper();
        // The output length is the number of whole bytes the symbol count can hold. Leftover bits
        // from a partial final symbol are dropped.
        int length = value.Length * StateCodes.ymi(30) / StateCodes.ymi(16);
        byte[] result = new byte[length];
        // Input too short for one byte, such as the encoding of empty data, gives no bytes.
        if (length == 0)
        {
            return result;
        }
        // Input with fewer symbols than the threshold yields exactly one byte, built from the
        // first two symbol values.
        if (value.Length < StateCodes.ymi(20))
        {
            result[StateCodes.ymi(0)] = (byte)(ResourceStrings.ymc(13996).IndexOf(value[StateCodes.ymi(0)]) | ResourceStrings.ymc(13996).IndexOf(value[StateCodes.ymi(2)]) << StateCodes.ymi(30));
            return result;
        }
        // buffer starts with the first two symbol values, the second shifted above the first. bits
        // counts the valid bits held in buffer, and position is the next symbol to read.
        int buffer = ResourceStrings.ymc(13996).IndexOf(value[StateCodes.ymi(0)]) | ResourceStrings.ymc(13996).IndexOf(value[StateCodes.ymi(2)]) << StateCodes.ymi(30);
        int bits = StateCodes.ymi(23);
        int position = StateCodes.ymi(18);
        for (int index = StateCodes.ymi(0); index < result.Length; index += StateCodes.ymi(2))
        {
            // The cast keeps only the low eight bits of buffer. The shift then discards them, and
            // the inner loop refills buffer with whole symbols until enough bits are held or the
            // input runs out.
            result[index] = (byte)buffer;
            buffer >>= StateCodes.ymi(16);
            bits -= StateCodes.ymi(16);
            for (; bits < StateCodes.ymi(16) && position < value.Length; bits += StateCodes.ymi(30))
            {
                buffer |= ResourceStrings.ymc(13996).IndexOf(value[position++]) << (bits & StateCodes.ymi(31));
            }
        }
        return result;
    }
    /// <summary>
    /// One enum value selects the 32-symbol encoding. Every other value, including undefined ones,
    /// falls through to hex. DecodeBytes uses the same test, so both sides must be given the same
    /// format.
    /// </summary>
    public static string EncodeBytes(byte[] data, EncodingFormat format)
    {
        if ((int)format == StateCodes.ymi(2))
        {
            return ToBase32String(data);
        }
        return ToHexString(data);
    }
    public static byte[] DecodeBytes(string value, EncodingFormat format)
    {
        if ((int)format == StateCodes.ymi(2))
        {
            return FromBase32String(value);
        }
        return FromHexString(value);
    }
    /// <summary>
    /// Unless PreferCspProvider is set, the plain constructor is tried first, and any exception it
    /// throws is swallowed. If no provider was made, only Windows goes on to build one with
    /// CspParameters flags. Other platforms get InvalidOperationException.
    /// </summary>
    public static RSACryptoServiceProvider CreateRsaProvider()
    {
        RSACryptoServiceProvider rsa = null;
        if (!PreferCspProvider)
        {
            try
            {
                rsa = new RSACryptoServiceProvider(StateCodes.ymi(34));
            }
            catch
            {
            }
        }
        if (rsa == null)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                throw new InvalidOperationException(ResourceStrings.ymc(14145));
            }
            CspParameters parameters = new CspParameters();
            parameters.Flags = (CspProviderFlags)StateCodes.ymi(2);
            rsa = new RSACryptoServiceProvider(StateCodes.ymi(34), parameters);
        }
        return rsa;
    }
    /// <summary>
    /// The data is hashed with SHA-1 and that hash is signed. VerifySha1Signature recomputes the
    /// same hash, so both sides must hash identical bytes.
    /// </summary>
    public static byte[] SignSha1Hash(RSACryptoServiceProvider rsa, byte[] data)
    {
        SHA1 sha1 = SHA1.Create();
        byte[] rgbHash = sha1.ComputeHash(data);
        return rsa.SignHash(rgbHash, null);
    }
    public static bool VerifySha1Signature(RSACryptoServiceProvider rsa, byte[] data, byte[] signature)
    {
        SHA1 sha1 = SHA1.Create();
        byte[] rgbHash = sha1.ComputeHash(data);
        // A signature that does not match gives false rather than an exception.
        return rsa.VerifyHash(rgbHash, null, signature);
    }
    /// <summary>
    /// Key and IV are encrypted separately with the same padding flag. Each ciphertext is written
    /// as a length prefix from BitConverter, then the bytes, and the whole buffer is Base64
    /// encoded. BitConverter uses the machine's byte order, so ImportEncryptedKey reads the
    /// prefixes back in the same order. Decrypting needs a provider holding the matching private
    /// key.
    /// </summary>
    public static string ExportEncryptedKey(RSACryptoServiceProvider rsa, SymmetricAlgorithm algorithm)
    {
        using MemoryStream memoryStream = new MemoryStream();
        byte[] keyBytes = rsa.Encrypt(algorithm.Key, StateCodes.ymi(0) != 0);
        byte[] ivBytes = rsa.Encrypt(algorithm.IV, StateCodes.ymi(0) != 0);
        int keyLength = keyBytes.Length;
        memoryStream.Write(BitConverter.GetBytes(keyLength), StateCodes.ymi(0), StateCodes.ymi(19));
        memoryStream.Write(keyBytes, StateCodes.ymi(0), keyBytes.Length);
        int ivLength = ivBytes.Length;
        memoryStream.Write(BitConverter.GetBytes(ivLength), StateCodes.ymi(0), StateCodes.ymi(19));
        memoryStream.Write(ivBytes, StateCodes.ymi(0), ivBytes.Length);
        memoryStream.Flush();
        return Convert.ToBase64String(memoryStream.ToArray());
    }
    /// <summary>
    /// Parses the layout written by ExportEncryptedKey: key length, key ciphertext, IV length, IV
    /// ciphertext. The decrypted key is assigned before the IV, and both use the same padding flag
    /// that was used to encrypt them.
    /// </summary>
    public static void ImportEncryptedKey(RSACryptoServiceProvider rsa, SymmetricAlgorithm algorithm, string encryptedKey)
    {
        byte[] buffer = Convert.FromBase64String(encryptedKey);
        using MemoryStream memoryStream = new MemoryStream(buffer);
        byte[] lengthBytes = new byte[StateCodes.ymi(19)];
        memoryStream.Read(lengthBytes, StateCodes.ymi(0), StateCodes.ymi(19));
        int keyLength = BitConverter.ToInt32(lengthBytes, StateCodes.ymi(0));
        byte[] keyBytes = new byte[keyLength];
        memoryStream.Read(keyBytes, StateCodes.ymi(0), keyLength);
        memoryStream.Read(lengthBytes, StateCodes.ymi(0), StateCodes.ymi(19));
        int ivLength = BitConverter.ToInt32(lengthBytes, StateCodes.ymi(0));
        byte[] ivBytes = new byte[ivLength];
        memoryStream.Read(ivBytes, StateCodes.ymi(0), ivBytes.Length);
        algorithm.Key = rsa.Decrypt(keyBytes, StateCodes.ymi(0) != 0);
        algorithm.IV = rsa.Decrypt(ivBytes, StateCodes.ymi(0) != 0);
    }
    /// <summary>
    /// Each entry becomes one child of a root element, named by the key's ToString and holding the
    /// value's ToString as text. A null value throws.
    /// </summary>
    public static byte[] EncryptSettings(SymmetricAlgorithm algorithm, Hashtable settings)
    {
        using MemoryStream memoryStream = new MemoryStream();
        using CryptoStream destination = new CryptoStream(memoryStream, algorithm.CreateEncryptor(), (CryptoStreamMode)StateCodes.ymi(2));
        using XmlTextWriter xmlTextWriter = new XmlTextWriter(destination, Encoding.UTF8);
        xmlTextWriter.WriteStartElement(ResourceStrings.ymc(14082));
        foreach (DictionaryEntry item in settings)
        {
            xmlTextWriter.WriteElementString(item.Key.ToString(), item.Value.ToString());
        }
        xmlTextWriter.WriteEndElement();
        // The writer and the CryptoStream must be closed before ToArray so the final padded block
        // reaches memoryStream; otherwise the last block would be missing. ToArray still works on
        // a MemoryStream after it has been closed.
        xmlTextWriter.Close();
        destination.Close();
        memoryStream.Flush();
        return memoryStream.ToArray();
    }
    /// <summary>
    /// Reverses EncryptSettings with the same Key and IV. DTD processing is prohibited. Every child
    /// of the root is stored under its element name, and a repeated name keeps the last value. A
    /// wrong key or IV surfaces as an exception from the decryptor or the XML reader.
    /// </summary>
    public static Hashtable DecryptSettings(SymmetricAlgorithm algorithm, byte[] data)
    {
        Hashtable hashtable = new Hashtable();
        using (MemoryStream stream = new MemoryStream(data))
        {
            using CryptoStream cryptoStream = new CryptoStream(stream, algorithm.CreateDecryptor(), (CryptoStreamMode)StateCodes.ymi(0));
            using XmlTextReader xmlTextReader = new XmlTextReader(cryptoStream, (XmlNodeType)StateCodes.ymi(2), null);
            xmlTextReader.DtdProcessing = DtdProcessing.Prohibit;
            xmlTextReader.ReadStartElement(ResourceStrings.ymc(14257));
            while (xmlTextReader.IsStartElement())
            {
                hashtable[xmlTextReader.Name] = xmlTextReader.ReadElementString();
            }
            xmlTextReader.ReadEndElement();
        }
        return hashtable;
    }
    /// <summary>
    /// Encodes the text as UTF-8 and encrypts it in one TransformFinalBlock call, so the result
    /// includes final-block padding. DecryptString reverses this with the same Key and IV.
    /// </summary>
    public static byte[] EncryptString(SymmetricAlgorithm algorithm, string text)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        return algorithm.CreateEncryptor().TransformFinalBlock(bytes, StateCodes.ymi(0), bytes.Length);
    }
    public static string DecryptString(SymmetricAlgorithm algorithm, byte[] data)
    {
        byte[] bytes = algorithm.CreateDecryptor().TransformFinalBlock(data, StateCodes.ymi(0), data.Length);
        return Encoding.UTF8.GetString(bytes);
    }
    [Obsolete("BinaryFormatter is obsolete on .net 5")]
    internal static string ReadEmbeddedSettingValue(Assembly assembly, Type type)
    {
        string result = null;
        string assemblyName = assembly.GetName().Name;
        string resourceName = assemblyName + ResourceStrings.ymc(14264);
        Stream stream = assembly.GetManifestResourceStream(resourceName);
        if (stream == null)
        {
            resourceName = assemblyName + ResourceStrings.ymc(14254);
            stream = assembly.GetManifestResourceStream(resourceName);
        }
        if (stream != null)
        {
            IFormatter formatter = new BinaryFormatter();
            if (formatter.Deserialize(stream) is object[] data && data[StateCodes.ymi(2)] is Hashtable table)
            {
                foreach (DictionaryEntry entry in table)
                {
                    if (entry.Key is string key && key.Trim().IndexOf(type.FullName) == 0)
                    {
                        result = entry.Value as string;
                        break;
                    }
                }
            }
            stream.Close();
        }
        return result;
    }
    /// <summary>
    /// Any exception from the existence check or the delete is rethrown unless LogDeleteFailures is
    /// set. In that case the message and file name are formatted and traced instead.
    /// </summary>
    internal static void DeleteFileIfExists(string fileName)
    {
        try
        {
            if (File.Exists(fileName))
            {
                File.Delete(fileName);
            }
        }
        catch (Exception ex)
        {
            if (!LogDeleteFailures)
            {
                throw;
            }
            string text = string.Format(LogMessages.wpc, ex.Message, fileName);
            LogTrace(LogMessages.wpd, text);
        }
    }
    /// <summary>
    /// Writes only when the process is not user-interactive, such as when running as a service.
    /// Interactive runs produce no output.
    /// </summary>
    internal static void LogTrace(string title, string dump)
    {
        if (!Environment.UserInteractive)
        {
            Trace.WriteLine(title + ResourceStrings.ymc(13374) + dump);
        }
    }
    /// <summary>
    /// Prefers the design-time ITypeResolutionService from the license context. A null path from it
    /// becomes null again after GetDirectoryName, so the code falls through to the assembly's
    /// Location. The application base directory is used when no type is given.
    /// </summary>
    internal static string GetAssemblyDirectory(LicenseContext context, Type type)
    {
        string text = null;
        if (context != null && type != null)
        {
            ITypeResolutionService typeResolutionService = (ITypeResolutionService)context.GetService(typeof(ITypeResolutionService));
            if (typeResolutionService != null)
            {
                text = typeResolutionService.GetPathOfAssembly(type.Assembly.GetName());
                text = Path.GetDirectoryName(text);
            }
        }
        if (text == null)
        {
            if (type == null)
            {
                text = AppDomain.CurrentDomain.BaseDirectory;
            }
            else
            {
                text = Path.GetDirectoryName(type.Assembly.Location);
            }
        }
        return text;
    }
    /// <summary>
    /// The same reference, including both null, counts as equal, and exactly one null does not.
    /// Otherwise the lengths must match and the loop returns at the first differing byte.
    /// </summary>
    internal static bool ByteArraysEqual(byte[] first, byte[] second)
    {
        if (first == second)
        {
            return StateCodes.ymi(2) != 0;
        }
        if (first == null || second == null)
        {
            return StateCodes.ymi(0) != 0;
        }
        if (first.Length != second.Length)
        {
            return StateCodes.ymi(0) != 0;
        }
        for (int i = StateCodes.ymi(0); i < first.Length; i += StateCodes.ymi(2))
        {
            if (first[i] != second[i])
            {
                return StateCodes.ymi(0) != 0;
            }
        }
        return StateCodes.ymi(2) != 0;
    }
    /// <summary>
    /// Each byte updates the value as (hash shifted left plus hash) XOR byte, wrapping on int
    /// overflow. The result is reduced modulo a constant. The cast to ushort keeps the low 16 bits,
    /// so a negative remainder becomes a large ushort.
    /// </summary>
    internal static ushort ComputeUShortHash(byte[] data)
    {
        int num = StateCodes.ymi(35);
        for (int num2 = StateCodes.ymi(0); num2 < data.Length; num2 += StateCodes.ymi(2))
        {
            byte b = data[num2];
            num = ((num << StateCodes.ymi(30)) + num) ^ b;
        }
        num %= StateCodes.ymi(10);
        return (ushort)num;
    }
    /// <summary>
    /// Uses the same shift-add-XOR scheme as ComputeUShortHash over characters, without reduction.
    /// BucketKey reduces the result itself.
    /// </summary>
    private static int ComputeStringHash(string value)
    {
        int num = StateCodes.ymi(35);
        for (int num2 = StateCodes.ymi(0); num2 < value.Length; num2 += StateCodes.ymi(2))
        {
            char c = value[num2];
            num = ((num << StateCodes.ymi(30)) + num) ^ c;
        }
        return num;
    }
}
