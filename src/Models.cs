/*
 * Immutable records carrying scan results, scan progress, export settings and live sensor
 * readings. Their display properties format numbers with the current culture and show
 * "Unavailable" when a value is missing.
 */
using System.Globalization;

namespace RigCheck;

public enum SpecSeverity
{
    Information,
    Warning,
    Error
}

public sealed record SpecItem(string Category, string Name, string Value, bool IsSensitive = false, SpecSeverity Severity = SpecSeverity.Information);
public sealed record ScanProgress(int CompletedSteps, int TotalSteps, string StepName)
{
    /// <summary>
    /// A total of zero or less yields 0 instead of dividing by zero. Otherwise the result is
    /// clamped, so 3 of 4 gives 75 and 5 of 4 gives 100.
    /// </summary>
    public double Percentage => TotalSteps > 0 ? Math.Clamp(CompletedSteps / (double)TotalSteps * 100d, 0, 100) : 0;
}
public sealed record ExportOptions(bool RedactSensitive = true, string ReportTitle = "RigCheck Report");
public sealed record TemperatureReading(string Category, string Name, string SensorName, float? ValueCelsius, string HardwareIdentifier = "")
{
    /// <summary>
    /// Shows at most one decimal, so 45.0 becomes "45 °C".
    /// </summary>
    public string DisplayValue => ValueCelsius is { } value ? value.ToString("0.#", CultureInfo.CurrentCulture) + " °C" : "Unavailable";
}

public sealed record LiveMetricReading(
    string Key,
    string Category,
    string Label,
    double? Value,
    string Unit,
    string Detail,
    double SuggestedMaximum)
{
    /// <summary>
    /// TrimEnd drops the trailing space when Unit is empty.
    /// </summary>
    public string DisplayValue => Value is { } value
        ? (value.ToString("0.#", CultureInfo.CurrentCulture) + " " + Unit).TrimEnd()
        : "Unavailable";

    public bool HasValue => Value.HasValue;
}

public sealed record LiveSensorSnapshot(
    IReadOnlyList<LiveMetricReading> Metrics,
    IReadOnlyList<TemperatureReading> Temperatures);
