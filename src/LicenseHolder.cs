/*
 * Models a license holder as either the free kind, with no name or email, or the licensed kind,
 * with a trimmed name and email. Parse reads the stored settings string into a holder, and
 * ToDisplayName turns a holder back into text.
 */
using System;

internal record LicenseHolder(LicenseKind Kind, string Name, string Email)
{
	public static readonly LicenseHolder Empty = new LicenseHolder(LicenseKind.Free, null, null);

	/// <summary>
	/// Trimming here overrides the positional value, so surrounding whitespace in stored values is
	/// dropped and null stays null.
	/// </summary>
	public string Name { get; } = Name?.Trim();

	public string Email { get; } = Email?.Trim();

	public static LicenseHolder Create(string name, string email)
	{
		return new LicenseHolder(LicenseKind.Licensed, name, email);
	}

	public string ToDisplayName()
	{
		if (Kind == LicenseKind.Free)
			return ResourceStrings.Get(13117);

		if (Kind == LicenseKind.Licensed
			&& !string.IsNullOrEmpty(Name)
			&& !string.IsNullOrEmpty(Email))
			return Name + ResourceStrings.Get(13115) + Email;

		return string.Empty;
	}

	public static LicenseHolder Parse(string value)
	{
		// Blank input yields null, which the resolver treats as no license at all.
		if (string.IsNullOrWhiteSpace(value))
			return null;

		if (value == ResourceStrings.Get(13093))
			return new LicenseHolder(LicenseKind.Free, null, null);

		// Anything other than the free marker is split into name, then email.
		var parts = value.Split(ResourceStrings.Get(13091), StringSplitOptions.None);
		return new LicenseHolder(LicenseKind.Licensed, parts[0], parts[1]);
	}
}
