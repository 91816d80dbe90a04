/*
 * Maps a category name, taken from the bound value's ToString, to a single icon string for
 * display, and supports only one-way binding.
 */
using System.Globalization;
using System.Windows.Data;

namespace RigCheck;

public sealed class CategoryIconConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A null value or any unlisted name falls through to the bullet. Matching is exact and
        // case-sensitive, so "cpu" would not get the CPU icon. Three storage spellings share one
        // icon.
        return value?.ToString() switch
        {
            "Operating System" => "⚙\uFE0F",
            "Computer" => "💻",
            "Battery" => "🔋",
            "BIOS" => "🧾",
            "Boot" => "🚀",
            "Motherboard" => "🧩",
            "CPU" => "🧠",
            "Memory" => "📚",
            "Graphics" => "🎮",
            "Audio" => "🔊",
            "Storage" or "Drives" or "Drive" => "💾",
            "Storage Health" => "❤\uFE0F",
            "Network" => "🌐",
            "Display" => "🖥\uFE0F",
            "Peripherals" => "🖱\uFE0F",
            "Runtime" => "🔧",
            _ => "•"
        };
    }

    /// <summary>
    /// Always throws, so this converter works only in one-way bindings.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
