/*
 * Checks telemetry sampling. Sampling processors are added only when the AppInsightsSampling
 * section is given. ExtendedSamplingTelemetryProcessor marks traces in an excluded category, or at
 * or above the given severity, as kept at 100 percent, and passes every item on.
 */
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Oblatix.ManicTime.Server.AppInsights;

namespace Server.Tests;

public class AppInsightsTests
{
    /// <summary>
    /// Used as the last processor in the chain; it keeps whatever reaches it so the test can count
    /// the items.
    /// </summary>
    private class Recorder : ITelemetryProcessor
    {
        public readonly List<ITelemetry> Items = [];
        public void Process(ITelemetry item) => Items.Add(item);
    }

    /// <summary>
    /// Names of the default sink's processors that contain Sampling, in chain order.
    /// </summary>
    private static IEnumerable<string> Samplers(TestServer server) => server.Resolve<TelemetryConfiguration>()
        .DefaultTelemetrySink.TelemetryProcessors.Select(p => p.GetType().Name).Where(name => name.Contains("Sampling"));

    [Fact]
    public async Task SamplingSettingsAddTheProcessorAtStart()
    {
        await using (var server = TestServer.Start("--AppInsightsSampling:Percentage", "50",
                         "--AppInsightsSampling:ExcludedCategories:0", "Oblatix", "--AppInsightsSampling:ExcludedMinSeverityLevel", "Warning"))
        {
            // The extended processor comes first, before the standard sampling processor.
            Assert.Equal(["ExtendedSamplingTelemetryProcessor", "SamplingTelemetryProcessor"], Samplers(server));
        }
        await using (var server = TestServer.Start())
        {
            Assert.Empty(Samplers(server));
        }
    }

    private static double? Percentage(ITelemetry item) => ((ISupportSampling)item).SamplingPercentage;

    [Fact]
    public void ExcludedCategoryAndSeverityAreKeptAtFullPercentage()
    {
        var next = new Recorder();
        var processor = new ExtendedSamplingTelemetryProcessor(next, ["Oblatix"], SeverityLevel.Warning);
        // This category matches the excluded Oblatix even though its case differs.
        var category = new TraceTelemetry("a", SeverityLevel.Verbose) { Properties = { ["CategoryName"] = "oblatix.ManicTime.Server" } };
        var severe = new TraceTelemetry("b", SeverityLevel.Error);
        var other = new TraceTelemetry("c", SeverityLevel.Information) { Properties = { ["CategoryName"] = "Microsoft" } };
        var request = new RequestTelemetry();
        foreach (var item in new ITelemetry[] { category, severe, other, request })
        {
            processor.Process(item);
        }

        Assert.Equal(100, Percentage(category));
        Assert.Equal(100, Percentage(severe));
        // An item that is neither in an excluded category nor severe enough is left with no
        // percentage; so is a request, which has neither.
        Assert.Null(Percentage(other));
        Assert.Null(Percentage(request));
        // Every item is passed on, whether it was marked or not.
        Assert.Equal(4, next.Items.Count);
    }
}
