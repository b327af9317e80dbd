/*
 * Checks conversions between older timeline entities and value dictionaries. Activity and group
 * text data are written and read as XML, and group and activity values are built from stored
 * resources, with their folder and group ids mapped through dictionaries of Change entries.
 */
using System.Dynamic;
using Oblatix.ManicTime.Server.LegacyTimelines;
using Oblatix.ManicTime.Server.Resources;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

namespace Server.Tests;

public class LegacyTimelinesTests
{
    [Fact]
    public void TextDataRoundTripsThroughValues()
    {
        dynamic other = new ExpandoObject();
        other.projectName = "Alpha";
        // The schema and type names pick the root element, Tag plus Activity here. Values are
        // written as PascalCase elements in this order: the other values, then the related
        // activity id, then the notes.
        var textData = LegacyEntityTextDataHelper.GetTextDataFromActivity("Tag", "Activity", 7, "notes", other);
        Assert.Equal("<TagActivityTextData><ProjectName>Alpha</ProjectName><RelatedActivityId>7</RelatedActivityId><Notes>notes</Notes></TagActivityTextData>", textData);

        // Reading gives camelCase keys, and the element holding 7 comes back as the int 7.
        var values = LegacyEntityTextDataHelper.GetValuesFromTextData(textData);
        Assert.Equal(new KeyValuePair<string, object>[] { new("projectName", "Alpha"), new("relatedActivityId", 7), new("notes", "notes") }, values);
    }

    [Fact]
    public void ReadingSkipsByteOrderMarkOvernightFlagAndEmptyElements()
    {
        // A leading byte order mark is skipped, IsOvernightActivity is dropped, an empty element
        // is left out, and a value that is not a number stays a string.
        var values = LegacyEntityTextDataHelper.GetValuesFromTextData(
            "\uFEFF<Data><IsOvernightActivity>true</IsOvernightActivity><Empty/><RelatedActivityId>x1</RelatedActivityId></Data>");
        Assert.Equal([new KeyValuePair<string, object>("relatedActivityId", "x1")], values);
        // Null text data gives an empty list rather than an exception.
        Assert.Empty(LegacyEntityTextDataHelper.GetValuesFromTextData(null!));
    }

    [Fact]
    public void WritingGivesNullForUnknownSchemaOrNothingToWrite()
    {
        // An unknown schema gives null, and so does a group with no values to write.
        Assert.Null(LegacyEntityTextDataHelper.GetTextDataFromActivity("Unknown", "Activity", 1, null, null));
        Assert.Null(LegacyEntityTextDataHelper.GetTextDataFromGroup("Tag", "Group", new ExpandoObject()));
    }

    [Fact]
    public void GroupNameComesFromTextDataBeforeDisplayName()
    {
        var folders = new Dictionary<string, Change> { ["f"] = new(3) };
        // The Name element in the text data wins over DisplayName, and the folder id f is mapped
        // through the dictionary to 3.
        var named = LegacyEntityValueFactory.CreateGroup(
            new GroupResource { DisplayName = "Display", TextData = "<G><Name>FromText</Name></G>", FolderId = "f" }, folders);
        Assert.Equal("FromText", named.Values["name"]);
        Assert.Equal(3, named.Values["folderId"]);

        // Without text data, DisplayName becomes the name and the colour is copied; with no folder
        // id there is no folderId key.
        var unnamed = LegacyEntityValueFactory.CreateGroup(new GroupResource { DisplayName = "Display", Color = "red" }, folders);
        Assert.Equal(new Dictionary<string, object> { ["name"] = "Display", ["color"] = "red" }, unnamed.Values);
    }

    [Fact]
    public void ActivityWithoutValidIntervalGivesNull()
    {
        var start = new DateTime(2026, 1, 1, 8, 0, 0);
        var groups = new Dictionary<string, Change> { ["g"] = new(5) };
        // An end equal to the start, or no end at all, gives no activity.
        Assert.Null(LegacyEntityValueFactory.CreateActivity(new ActivityResource { StartTime = start, EndTime = start }, true, groups, []));
        Assert.Null(LegacyEntityValueFactory.CreateActivity(new ActivityResource { StartTime = start }, true, groups, []));

        // The group id g is mapped to 5, and with the second argument false the display name is
        // not among the values.
        var values = LegacyEntityValueFactory.CreateActivity(
            new ActivityResource { StartTime = start, EndTime = start.AddHours(1), GroupId = "g", DisplayName = "Work" }, false, groups, [])!;
        Assert.Equal(new Dictionary<string, object> { ["groupId"] = 5, ["timeInterval"] = new ActivityTimeInterval(start, start.AddHours(1)) }, values.Values);
    }
}
