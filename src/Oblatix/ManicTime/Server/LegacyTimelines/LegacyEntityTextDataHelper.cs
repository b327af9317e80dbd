/*
 * Converts between legacy XML text data and key/value pairs. GetValuesFromTextData parses an XML
 * document and yields one camel-cased pair per non-empty child element. GetTextDataFromActivity
 * and GetTextDataFromGroup both route to GetTextData, which goes the other way. It builds a single
 * unformatted root element whose children are the pascal-cased properties. The root is named from
 * a per-schema prefix, the entity type name and the TextData suffix.
 */
namespace Oblatix.ManicTime.Server.LegacyTimelines;

using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Xml.Linq;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

public static class LegacyEntityTextDataHelper
{
    /// <summary>
    /// This is a lazy iterator: parsing runs on first enumeration, so malformed XML throws there
    /// and not at call time.
    /// </summary>
    public static IEnumerable<KeyValuePair<string, object>> GetValuesFromTextData(string textData)
    {
        // Strips a leading byte order mark character so that parsing starts at the markup.
        if (!string.IsNullOrEmpty(textData) && textData[0] == '\uFEFF')
        {
            textData = textData.Substring(1);
        }
        var rootElement = string.IsNullOrEmpty(textData) ? null : XDocument.Parse(textData).Root;
        if (rootElement == null)
        {
            yield break;
        }
        foreach (var x in rootElement.Elements())
        {
            // Empty elements and the overnight flag are dropped, so they never appear among the
            // output pairs.
            if (x.IsEmpty || x.Name.LocalName == IsOvernightActivityProperty)
            {
                continue;
            }
            // RelatedActivityId becomes an int when it parses, and every other value stays a
            // string; for example, an element RelatedActivityId holding 42 yields the int 42.
            var value = x.Name.LocalName == RelatedActivityIdProperty && int.TryParse(x.Value, out var relatedActivityId)
                ? (object)relatedActivityId
                : x.Value;
            yield return new(x.Name.LocalName.ToCamelCase(), value);
        }
    }

    public static string? GetTextDataFromActivity(
        string schemaName,
        string entityTypeName,
        int? relatedActivityId,
        string? activityNotes,
        ExpandoObject? other)
    {
        return GetTextData(schemaName, entityTypeName, relatedActivityId, activityNotes, other);
    }

    public static string? GetTextDataFromGroup(
        string schemaName,
        string entityTypeName,
        ExpandoObject? other)
    {
        return GetTextData(schemaName, entityTypeName, relatedActivityId: null, activityNotes: null, other);
    }

    private static string? GetTextData(
        string schemaName,
        string entityTypeName,
        int? relatedActivityId,
        string? activityNotes,
        ExpandoObject? other)
    {
        // Returns null when there is nothing to write: no extra properties, no related id and no
        // notes.
        if (!(other is { } o && o.Any()) && relatedActivityId == null && activityNotes == null)
        {
            return null;
        }

        // Unknown schemas return null here, so the throw in GetTextDataRootName is not reached
        // from this path.
        if (!TextDataRootPrefixBySchemaName.ContainsKey(schemaName))
        {
            return null;
        }

        // Extra properties come first, then the related id, then the notes, which fixes the order
        // of the child elements.
        var textDataProperties = (IEnumerable<KeyValuePair<string, object>>)other ?? Enumerable.Empty<KeyValuePair<string, object>>();
        if (relatedActivityId != null)
        {
            textDataProperties = textDataProperties.Append(new(RelatedActivityIdProperty, relatedActivityId.Value));
        }
        if (activityNotes != null)
        {
            textDataProperties = textDataProperties.Append(new(NotesProperty, activityNotes));
        }

        var elements = textDataProperties
            .Select(x =>
            {
                return new XElement(x.Key.ToPascalCase()!, x.Value);
            })
            .ToArray();
        if (!elements.Any())
        {
            return null;
        }

        // For example, a schema mapped to the prefix Tag with entity type Group gives a root named
        // TagGroupTextData, written on one line.
        return new XElement(GetTextDataRootName(schemaName, entityTypeName), elements)
            .ToString(SaveOptions.DisableFormatting);
    }

    private static XName GetTextDataRootName(string schemaName, string entityTypeName)
    {
        var prefix = TextDataRootPrefixBySchemaName.GetValueOrDefault(schemaName);
        if (prefix == null)
        {
            throw new InvalidOperationException($"Unknown text data schema name: {schemaName}");
        }
        return prefix + entityTypeName + TextDataSuffix;
    }

    private const string IsOvernightActivityProperty = "IsOvernightActivity";
    private const string RelatedActivityIdProperty = "RelatedActivityId";
    private const string NotesProperty = "Notes";
    private const string TextDataSuffix = "TextData";
    private const string ApplicationTextDataPrefix = "Application";
    private const string DocumentTextDataPrefix = "Document";
    private const string ComputerUsageTextDataPrefix = "ComputerUsage";
    private const string TagTextDataPrefix = "Tag";

    /// <summary>
    /// Keys are schema type names, and a schema missing here gets no text data at all.
    /// </summary>
    private static readonly Dictionary<string, string> TextDataRootPrefixBySchemaName = new()
    {
        { ChangeLogSchemas.Application.Type.Name, ApplicationTextDataPrefix },
        { ChangeLogSchemas.Document.Type.Name, DocumentTextDataPrefix },
        { ChangeLogSchemas.ComputerUsage.Type.Name, ComputerUsageTextDataPrefix },
        { ChangeLogSchemas.Tag.Type.Name, TagTextDataPrefix },
    };
}
