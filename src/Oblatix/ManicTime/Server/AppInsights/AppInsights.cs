/*
 * Sets up Application Insights sampling from AppInsightsSamplingSettings. When the configured
 * percentage is valid, the default sink's processor chain gets ExtendedSamplingTelemetryProcessor,
 * if any category or severity filter is set, followed by the standard sampling processor. The
 * extended processor sets a 100 percent sampling percentage on matching items before passing every
 * item on.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using System;
using System.Linq;

namespace Oblatix.ManicTime.Server.AppInsights;

public static class AppInsightsConfigurationExtensions
{
    public static IApplicationBuilder ConfigureAppInsights(this IApplicationBuilder app)
    {
        var appInsightsSamplingSettings = app.ApplicationServices.GetService<IOptions<AppInsightsSamplingSettings>>()!.Value;

        // The pattern is false for null, so a missing Percentage, or values such as 150 or -1,
        // skips all sampling setup; 0 and 100 are accepted.
        if (appInsightsSamplingSettings.Percentage is >= 0.0d and <= 100.0d)
        {
            var builder = app.ApplicationServices.GetService<TelemetryConfiguration>()!.DefaultTelemetrySink.TelemetryProcessorChainBuilder;

            // The processor is added only when at least one of its filters is set. It is added
            // before UseSampling so that it handles each item first.
            if (appInsightsSamplingSettings.ExcludedCategories != null || appInsightsSamplingSettings.ExcludedMinSeverityLevel != null)
            {
                builder.Use(next => new ExtendedSamplingTelemetryProcessor(next, appInsightsSamplingSettings.ExcludedCategories, appInsightsSamplingSettings.ExcludedMinSeverityLevel));
            }

            // The types are passed as one comma-joined string, for example ["Request","Exception"]
            // becomes "Request,Exception".
            var excludedTypesStr = appInsightsSamplingSettings.ExcludedTypes == null ? null : string.Join(",", appInsightsSamplingSettings.ExcludedTypes);

            // The range check above guarantees that Percentage has a value here.
            builder.UseSampling(
                (double)appInsightsSamplingSettings.Percentage!,
                excludedTypesStr);

            // Build installs the processors configured above into the default sink's chain.
            builder.Build();

            var logger = app.ApplicationServices.GetService<ILoggerFactory>()?.CreateLogger(typeof(AppInsightsConfigurationExtensions).FullName!)!;
            logger.LogInformation("Sampling enabled: " + appInsightsSamplingSettings.ToJson(Formatting.None));
        }

        return app;
    }
}

/// <summary>
/// Read through IOptions, and every member is optional; a null Percentage leaves sampling
/// unconfigured.
/// </summary>
public class AppInsightsSamplingSettings
{
    public double? Percentage { get; set; }
    public string[]? ExcludedTypes { get; set; } 
    public string[]? ExcludedCategories { get; set; }
    public SeverityLevel? ExcludedMinSeverityLevel { get; set; }
}

public class ExtendedSamplingTelemetryProcessor : ITelemetryProcessor
{
    private readonly ITelemetryProcessor _next;
    private readonly string[]? _excludedCategories;
    private readonly SeverityLevel? _excludedMinSeverityLevel;

    public ExtendedSamplingTelemetryProcessor(ITelemetryProcessor next, string[]? excludedCategories, SeverityLevel? excludedMinSeverityLevel)
    {
        // A null next processor is rejected here because Process always forwards to it.
        _next = next ?? throw new ArgumentNullException(nameof(next));
        _excludedCategories = excludedCategories;
        _excludedMinSeverityLevel = excludedMinSeverityLevel;
    }

    public void Process(ITelemetry telemetry)
    {
        if (telemetry is ISupportSampling supportSampling)
        {
            // Only items that support sampling can be marked. Every item, marked or not, still
            // goes to the next processor.
            if (IsExcludedSeverityLevel(telemetry) || IsExcludedCategory(telemetry))
            {
                supportSampling.SamplingPercentage = 100;
            }
        }

        _next.Process(telemetry);
    }

    private bool IsExcludedSeverityLevel(ITelemetry telemetry)
    {
        if (_excludedMinSeverityLevel != null)
        {
            // Only traces with a severity set are compared. For example, with Warning as the
            // minimum, Warning, Error and Critical traces match and Information does not.
            if (telemetry is TraceTelemetry { SeverityLevel: not null } traceTelemetry)
            {
                return traceTelemetry.SeverityLevel >= _excludedMinSeverityLevel;
            }
        }

        return false;
    }

    private bool IsExcludedCategory(ITelemetry telemetry)
    {
        // A null or empty category list matches nothing.
        if (_excludedCategories?.Any() == true)
        {
            // The category comes from the item's CategoryName property, so items without it, or
            // with a blank value, never match.
            if (telemetry is ISupportProperties supportProperties &&
                supportProperties.Properties.TryGetValue("CategoryName", out var categoryName) &&
                !string.IsNullOrWhiteSpace(categoryName))
            {
                // Prefix match ignoring case, so a category "Oblatix" also matches
                // "Oblatix.ManicTime.Server".
                return _excludedCategories.Any(c => categoryName.StartsWith(c, StringComparison.OrdinalIgnoreCase));
            }
        }

        return false;
    }
}
