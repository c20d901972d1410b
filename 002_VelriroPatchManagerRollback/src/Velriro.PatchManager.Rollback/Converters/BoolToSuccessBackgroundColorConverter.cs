/*
 * Avalonia converter that maps a bool to one of two fixed background Colors and null or non-bool
 * input to a third; it returns Color values, not brushes, and converting back is unsupported.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace Velriro.PatchManager.Rollback.Converters;

public class BoolToSuccessBackgroundColorConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is bool boolValue)
        {
            return boolValue ? Color.Parse("#E8F5E9") : Color.Parse("#FFEBEE");
        }
        return Color.Parse("#F8F9FA");
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
