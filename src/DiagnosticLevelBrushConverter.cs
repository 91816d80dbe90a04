/*
 * Picks one of four shared brushes for a DiagnosticLevel so bindings can colour a status by its
 * level, and supports only one-way conversion. The brushes are created once and frozen.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace RigCheck;

public sealed class DiagnosticLevelBrushConverter : IValueConverter
{
    /// <summary>
    /// A frozen static brush is read-only, so one instance can be handed to every binding and used
    /// across threads.
    /// </summary>
    private static readonly Brush HealthyBrush = Freeze(new SolidColorBrush(Color.FromRgb(22, 163, 74)));
    private static readonly Brush InformationBrush = Freeze(new SolidColorBrush(Color.FromRgb(2, 132, 199)));
    private static readonly Brush AttentionBrush = Freeze(new SolidColorBrush(Color.FromRgb(217, 119, 6)));
    private static readonly Brush ActionBrush = Freeze(new SolidColorBrush(Color.FromRgb(220, 38, 38)));

    /// <summary>
    /// Anything that is not a DiagnosticLevel, including null, and any level without its own arm
    /// gets the information brush.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is DiagnosticLevel level
        ? level switch
        {
            DiagnosticLevel.Healthy => HealthyBrush,
            DiagnosticLevel.Attention => AttentionBrush,
            DiagnosticLevel.ActionRequired => ActionBrush,
            _ => InformationBrush
        }
        : InformationBrush;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();

    /// <summary>
    /// Freezes the brush in place and returns the same instance so it can be used inline in the
    /// static field initializers.
    /// </summary>
    private static Brush Freeze(Brush brush)
    {
        brush.Freeze();
        return brush;
    }
}
