/*
 * Stores data protection key elements as files, one per friendly name, in a DataProtection folder
 * under the configured data directory. StoreElement checks the name and writes the bytes from
 * XmlEncryption.EncryptXml. GetAllElements reads every top-level .xml file back through
 * XmlEncryption.DecryptXml and deletes any file that fails. Both paths need XmlEncryption to have
 * its key and IV set first.
 */
using System.Collections.Generic;
using System.Xml.Linq;
using Microsoft.AspNetCore.DataProtection.Repositories;
using System;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Server.Authentication.ManicTime;

internal class FileXmlRepository(
    IGlobalAppSettingsSnapshot globalAppSettings,
    ILoggerFactory loggerFactory) 
    : IXmlRepository
{
    private readonly IGlobalAppSettingsSnapshot _globalAppSettings = globalAppSettings;
    private readonly ILogger _logger = loggerFactory.CreateLogger<ManicTimeAuthenticationModule>();

    /// <summary>
    /// Gets a list of all elements in the repository.
    /// </summary>
    /// <returns>All elements the repository.</returns>
    public IReadOnlyCollection<XElement> GetAllElements()
    {
        var dir = GetDataProtectionDir();
        // A missing folder means no keys have been stored yet, so an empty collection is returned
        // instead of letting the enumeration throw.
        if (!dir.Exists) { return Array.Empty<XElement>(); }
        // Files that fail to load come back as null and are dropped here; the Cast only narrows
        // the nullable element type.
        return dir.EnumerateFileSystemInfos("*.xml", SearchOption.TopDirectoryOnly)
            .Select(fileInfo => GetElementFromFile(fileInfo.FullName))
            .Where(x => x != null)
            .Cast<XElement>()
            .ToArray();
    }

    /// <summary>
    /// Stores the specified <paramref name="element" /> into repository.
    /// </summary>
    /// <param name="element">The <see cref="XElement" /> which should be stored</param>
    /// <param name="friendlyName">The friendly name of the <paramref name="element" /> or <c>null</c>.</param>
    public void StoreElement(XElement element, string friendlyName)
    {
        if (element == null)
        {
            throw new ArgumentNullException(nameof(element));
        }

        // Only letters, digits and '-' pass, so the name cannot carry path separators or dots. For
        // example "key-1a2b" is written as "key-1a2b.xml", while null, "" or "a/b" throws.
        if (!String.IsNullOrEmpty(friendlyName) && friendlyName.All(c => char.IsLetterOrDigit(c) || c == '-'))
        {
            var dir = GetDataProtectionDir();
            // Create does nothing when the folder exists, and WriteAllBytes overwrites a file that
            // already has the same name.
            dir.Create();
            var path = Path.Combine(dir.FullName, friendlyName + ".xml");
            _logger.LogInformation("Saving data protection file \"{FriendlyName}\" to \"{Path}\"", friendlyName, path);
            File.WriteAllBytes(path, XmlEncryption.EncryptXml(element));
        }
        else
        {
            throw new InvalidOperationException($"Invalid friendly name \"{friendlyName}\", can only be alpha numeric or '-'.");
        }
    }

    private XElement? GetElementFromFile(string pathToFile)
    {
        XElement? element = null;
        try
        {
            element = XmlEncryption.DecryptXml(File.ReadAllBytes(pathToFile));
        }
        catch (Exception ex)
        {
            // Any failure, such as a wrong key or malformed XML, deletes the file so it is skipped
            // on later reads; an exception from the delete itself is not caught.
            _logger.LogError(ex, "Unable to read xml file \"{Path}\", deleting", pathToFile);
            File.Delete(pathToFile);
        }
        return element;
    }

    /// <summary>
    /// Gets the directory for data protection files.
    /// </summary>
    private DirectoryInfo GetDataProtectionDir()
    {
        var dir = new DirectoryInfo(Path.Combine(_globalAppSettings.DataDir(), "DataProtection"));
        return dir;
    }
}
