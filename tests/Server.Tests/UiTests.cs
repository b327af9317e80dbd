using System.Runtime.CompilerServices;
using System.Text;
using Oblatix.ManicTime.Server.Ui;
using Oblatix.ManicTime.Server.SharedReports;
using Oblatix.ManicTime.Server.UserDataMoving.Target;

namespace Server.Tests;

public class UiTests
{
    private static async IAsyncEnumerable<object> Items(TimeSpan delayBeforeSecond = default, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        yield return new { Name = "a", Count = 1 };
        await Task.Delay(delayBeforeSecond, cancellationToken);
        yield return new { Name = "b", Count = 2 };
    }

    [Fact]
    public async Task ItemsAreWrittenAsNdJsonLines()
    {
        using var stream = new MemoryStream();
        await Items().WriteToNdJsonStreamAsync(stream);
        Assert.Equal("{\"name\":\"a\",\"count\":1}\n{\"name\":\"b\",\"count\":2}\n", Encoding.UTF8.GetString(stream.ToArray()));
    }

    [Fact]
    public async Task CancellationStopsAfterTheCurrentLine()
    {
        using var stream = new MemoryStream();
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(100));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Items(Timeout.InfiniteTimeSpan).WriteToNdJsonStreamAsync(stream, cts.Token));
        Assert.Equal("{\"name\":\"a\",\"count\":1}\n", Encoding.UTF8.GetString(stream.ToArray()));
    }

    [Fact]
    public void DefaultFormatterWritesCamelCaseJson()
    {
        Assert.True(UiRequestJsonOutputFormatter.Default.SerializerOptions.PropertyNamingPolicy == System.Text.Json.JsonNamingPolicy.CamelCase);
    }

    [Fact]
    public void DataMovingRecordsCopyTheirSource()
    {
        var time = DateTimeOffset.UtcNow;
        var screenshot = ScreenshotDocumentsResource.Create(null, "env", time, 4);
        Assert.Equal((null, "env", time, 4L), (screenshot.OpenIdConnectUserId, screenshot.EnvironmentId, screenshot.ScreenshotTime, screenshot.Sequence));

        var report = new SharedReport { Id = 2, Hash = "h", Name = "n", TagCombinations = ["t"], BillableFilterType = 1 };
        var resource = SharedReportResource.Create(report);
        Assert.Equal((2, "h", "n", 1), (resource.Id, resource.Hash, resource.Name, resource.BillableFilterType));
        Assert.Same(report.TagCombinations, resource.TagCombinations);
    }
}
