/*
 * View model for one live sensor metric. Update applies each reading, tracks the session minimum
 * and maximum, and keeps the last 60 values for a chart. Change events are raised only for changed
 * fields, plus explicit events for the computed DisplayValue and RangeText strings.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RigCheck;

public sealed class LiveMetricCard : INotifyPropertyChanged
{
    private const int MaximumHistoryPoints = 60;
    private double? _currentValue;
    private double? _minimumValue;
    private double? _maximumValue;
    private string _detail = "Waiting for a sensor reading";
    private string _unit = string.Empty;
    private double _suggestedMaximum = 100d;

    public LiveMetricCard(string key, string category, string label) { Key = key; Category = category; Label = label; }
    public event PropertyChangedEventHandler? PropertyChanged;

    public string Key { get; }
    public string Category { get; }
    public string Label { get; }
    public double? CurrentValue { get => _currentValue; private set => SetField(ref _currentValue, value); }
    public double? MinimumValue { get => _minimumValue; private set => SetField(ref _minimumValue, value); }
    public double? MaximumValue { get => _maximumValue; private set => SetField(ref _maximumValue, value); }
    public string Detail { get => _detail; private set => SetField(ref _detail, value); }

    public string Unit
    {
        get => _unit;
        private set
        {
            // Both display strings include the unit, so they are refreshed only when it actually
            // changes.
            if (!SetField(ref _unit, value)) return;
            OnPropertyChanged(nameof(DisplayValue));
            OnPropertyChanged(nameof(RangeText));
        }
    }

    public double SuggestedMaximum { get => _suggestedMaximum; private set => SetField(ref _suggestedMaximum, value); }
    public ObservableCollection<double> History { get; } = new();

    /// <summary>
    /// "0.#" rounds to one decimal, so 42.37 shows as "42.4". TrimEnd drops the trailing space when
    /// Unit is empty.
    /// </summary>
    public string DisplayValue => CurrentValue.HasValue
        ? $"{CurrentValue.Value.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture)} {Unit}".TrimEnd()
        : "Unavailable";

    public string RangeText => MinimumValue.HasValue && MaximumValue.HasValue
        ? $"Min {MinimumValue.Value.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture)} {Unit}  •  Max {MaximumValue.Value.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture)} {Unit}"
        : "No session range yet";

    public void Update(LiveMetricReading reading)
    {
        Unit = reading.Unit;
        Detail = string.IsNullOrWhiteSpace(reading.Detail) ? "Live reading" : reading.Detail;
        // A zero or negative suggested maximum falls back to 100.
        SuggestedMaximum = reading.SuggestedMaximum <= 0 ? 100d : reading.SuggestedMaximum;
        CurrentValue = reading.Value;
        // A missing reading shows "Unavailable" but leaves the range and history as they were.
        if (!reading.Value.HasValue) { OnPropertyChanged(nameof(DisplayValue)); return; }
        MinimumValue = MinimumValue.HasValue ? Math.Min(MinimumValue.Value, reading.Value.Value) : reading.Value;
        MaximumValue = MaximumValue.HasValue ? Math.Max(MaximumValue.Value, reading.Value.Value) : reading.Value;
        History.Add(reading.Value.Value);
        while (History.Count > MaximumHistoryPoints) History.RemoveAt(0);
        // The computed strings have no setter of their own, so they need explicit notifications
        // after their inputs change.
        OnPropertyChanged(nameof(DisplayValue)); OnPropertyChanged(nameof(RangeText));
    }

    public void ResetHistory()
    {
        // CurrentValue is kept. RangeText is raised because the setters only notify MinimumValue
        // and MaximumValue.
        History.Clear(); MinimumValue = null; MaximumValue = null; OnPropertyChanged(nameof(RangeText));
    }

    /// <summary>
    /// Returns false and raises nothing when the value is unchanged, so callers can skip dependent
    /// notifications.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
