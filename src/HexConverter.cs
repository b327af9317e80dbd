/*
 * Turns a digit string into bytes, reading each character's value from a table built from a
 * resource string.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal static class HexConverter
{
    /// <summary>
    /// Each character maps to its position in the string, and a repeated character would make
    /// ToDictionary throw.
    /// </summary>
    private static readonly Dictionary<char, byte> DigitValues =
        ResourceStrings.ymc(13528)
            .Select((digit, index) => new KeyValuePair<char, byte>(digit, (byte)index))
            .ToDictionary(entry => entry.Key, entry => entry.Value);

    public static byte[] HexToBytes(string hex)
    {
        if (hex == null)
        {
            return null;
        }

        // Each pair of digits gives one byte, the first digit as its high half.
        byte[] result = new byte[hex.Length / 2];
        // With odd length, Length / 2 rounds down, so five digits give two bytes and the last
        // digit is never read.
        for (int i = StateCodes.ymi(0); i < result.Length; i += StateCodes.ymi(2))
        {
            result[i] = (byte)(DigitToByte(hex[2 * i]) << 4 | DigitToByte(hex[2 * i + 1]));
        }
        return result;
    }

    private static byte DigitToByte(char digit)
    {
        byte value;
        // The digit is uppercased before lookup, and any character not in the table throws.
        if (!DigitValues.TryGetValue(char.ToUpper(digit), out value))
        {
            throw new ArgumentException($"{ResourceStrings.ymc(13497)}{digit}", ResourceStrings.ymc(13469));
        }
        return value;
    }
}
