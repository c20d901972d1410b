/*
 * Avalonia converter that shows a bool as a check mark for true or a cross for false, and null or
 * non-bool input as a dash; converting back throws NotSupportedException.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace Velriro.PatchManager.Rollback.Converters;

public class BoolToCheckmarkConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is bool boolValue)
        {
            return boolValue ? "✓" : "✗";
        }
        return "-";
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
