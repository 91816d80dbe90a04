/*
 * Draws a small line chart of a sequence of doubles inside a rounded box. When Values is a
 * collection that raises change notifications, the control subscribes to it, so adding or removing
 * samples redraws the chart. ValuesChanged moves the subscription when the property is replaced,
 * and the Loaded and Unloaded handlers drop it while the control is off-screen and restore it on
 * return. The vertical scale runs from zero, or a lower sample, up to SuggestedMaximum or a higher
 * sample.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Media;

namespace RigCheck;

public sealed class SparklineControl : FrameworkElement
{
    /// <summary>
    /// AffectsRender redraws when a different sequence is assigned; changes inside the same
    /// collection are caught by the notification handler instead.
    /// </summary>
    public static readonly DependencyProperty ValuesProperty = DependencyProperty.Register(
        nameof(Values), typeof(IEnumerable<double>), typeof(SparklineControl),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, ValuesChanged));

    public static readonly DependencyProperty StrokeProperty = DependencyProperty.Register(
        nameof(Stroke), typeof(Brush), typeof(SparklineControl),
        new FrameworkPropertyMetadata(Brushes.DeepSkyBlue, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// The top of the chart while every sample is at or below it; a larger sample raises the top,
    /// so samples up to 130 with the default 100 scale to 130.
    /// </summary>
    public static readonly DependencyProperty SuggestedMaximumProperty = DependencyProperty.Register(
        nameof(SuggestedMaximum), typeof(double), typeof(SparklineControl),
        new FrameworkPropertyMetadata(100.0, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// The collection currently subscribed to, or null, so each handler knows what to unsubscribe
    /// from.
    /// </summary>
    private INotifyCollectionChanged? _observableValues;

    public SparklineControl()
    {
        Loaded += SparklineControl_Loaded;
        Unloaded += SparklineControl_Unloaded;
    }

    public IEnumerable<double>? Values
    {
        get => (IEnumerable<double>?)GetValue(ValuesProperty);
        set => SetValue(ValuesProperty, value);
    }

    public Brush Stroke
    {
        get => (Brush)GetValue(StrokeProperty);
        set => SetValue(StrokeProperty, value);
    }

    public double SuggestedMaximum
    {
        get => (double)GetValue(SuggestedMaximumProperty);
        set => SetValue(SuggestedMaximumProperty, value);
    }

    /// <summary>
    /// Restores the subscription after an unload. If one already exists, for example from
    /// ValuesChanged before the first load, nothing changes.
    /// </summary>
    private void SparklineControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (_observableValues is not null)
        {
            return;
        }

        if (Values is INotifyCollectionChanged observable)
        {
            _observableValues = observable;
            _observableValues.CollectionChanged += ValuesCollectionChanged;
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Drops the subscription so the collection's event no longer holds a reference to the unloaded
    /// control.
    /// </summary>
    private void SparklineControl_Unloaded(object sender, RoutedEventArgs e)
    {
        if (_observableValues is not null)
        {
            _observableValues.CollectionChanged -= ValuesCollectionChanged;
            _observableValues = null;
        }
    }

    /// <summary>
    /// Frozen so a single instance can be shared by every control.
    /// </summary>
    private static readonly Brush DefaultBackgroundBrush = Freeze(
        new SolidColorBrush(Color.FromRgb(248, 250, 252)));
    private static readonly Pen DefaultBorderPen = Freeze(
        new Pen(Freeze(new SolidColorBrush(Color.FromRgb(226, 232, 240))), 1));

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);

        var width = ActualWidth;
        var height = ActualHeight;
        // Below 3 pixels the 1-pixel border inset leaves no interior, so nothing is drawn.
        if (width <= 2 || height <= 2) return;

        // The 0.5 offset puts the 1-pixel border on pixel centres so it renders crisp.
        drawingContext.DrawRoundedRectangle(
            DefaultBackgroundBrush,
            DefaultBorderPen,
            new Rect(0.5, 0.5, width - 1, height - 1), 7, 7);

        // NaN and infinities are dropped before scaling so they cannot distort Max and Min.
        var samples = (Values?.Where(double.IsFinite) ?? []).ToList();
        if (samples.Count == 0) return;

        var max = Math.Max(SuggestedMaximum, samples.Max());
        var min = Math.Min(0, samples.Min());
        // At least 1, so a flat series at zero with SuggestedMaximum 0 does not divide by zero.
        var range = Math.Max(1, max - min);
        var geometry = new StreamGeometry();

        using (var context = geometry.Open())
        {
            for (var index = 0; index < samples.Count; index++)
            {
                // Points span the width with 4 pixels of padding on each side, and a single sample
                // sits at the centre. For example, width 108 with 5 samples gives x = 4, 29, 54,
                // 79, 104.
                var x = samples.Count == 1 ? width / 2 : index * (width - 8) / (samples.Count - 1) + 4;
                // Flipped because screen y grows downward: min maps to height - 4 and max to 4.
                // With height 40, min 0, range 100 and sample 50, y is 36 - 16 = 20.
                var y = height - 4 - ((samples[index] - min) / range * (height - 8));
                var point = new Point(x, y);
                if (index == 0)
                    context.BeginFigure(point, isFilled: false, isClosed: false);
                else
                    context.LineTo(point, isStroked: true, isSmoothJoin: false);
            }
        }
        geometry.Freeze();
        // A new pen is built each render so a changed Stroke is picked up; it is frozen only when
        // its brush can be.
        var stroke = new Pen(Stroke, 2);
        if (stroke.CanFreeze)
        {
            stroke.Freeze();
        }
        drawingContext.DrawGeometry(null, stroke, geometry);
    }

    /// <summary>
    /// Moves the collection subscription from the stored collection to the new value, then redraws.
    /// </summary>
    private static void ValuesChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs eventArgs)
    {
        if (dependencyObject is not SparklineControl control) return;
        if (control._observableValues is not null)
        {
            control._observableValues.CollectionChanged -= control.ValuesCollectionChanged;
        }
        control._observableValues = eventArgs.NewValue as INotifyCollectionChanged;
        if (control._observableValues is not null)
        {
            control._observableValues.CollectionChanged += control.ValuesCollectionChanged;
        }
        control.InvalidateVisual();
    }

    private void ValuesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => InvalidateVisual();

    /// <summary>
    /// Returns the same object it froze, so static initialisers can freeze inline.
    /// </summary>
    private static T Freeze<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }
}
