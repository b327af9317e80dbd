/*
 * Hashes a license key by taking MD5 over its UTF-8 bytes and encoding the 16-byte digest as a
 * 24-character Base64 string.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Server.Licensing;

public static class LicenseKeyHashGenerator
{
	public static string GenerateHash(string licenseKey)
	{
		return Convert.ToBase64String(MD5.HashData(Encoding.UTF8.GetBytes(licenseKey)));
	}
}
