/*
 * Avalonia one-way converter that turns a bool into a background brush: a solid brush from a fixed
 * hex color for true, and a transparent brush for anything else.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace Velriro.PatchManager.Rollback.Converters;

public class BoolToBackgroundConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // False, null and any non-bool value all fall through to transparent.
        if (value is bool isSelected && isSelected)
        {
            return new SolidColorBrush(Color.Parse("#E3F2FD")); // Light blue for selected
        }
        return Brushes.Transparent;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
