/*
 * Avalonia converter that turns true and false into two fixed Color values and null or non-bool
 * input into a third; ConvertBack throws, so bindings using it must be one-way.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace Velriro.PatchManager.Rollback.Converters;

public class BoolToSuccessColorConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is bool boolValue)
        {
            return boolValue ? Color.Parse("#4CAF50") : Color.Parse("#F44336");
        }
        return Color.Parse("#6C757D");
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
