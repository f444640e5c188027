/*
 * Holds three WPF binding converters. One maps bool to Visibility and back. One turns an enum
 * value into a bool that is true when the value equals the member named by the converter
 * parameter, and turns true back into that member. One maps a bool to one of two colour strings.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace GarriTra.Converters;

public class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is bool boolValue)
            return boolValue ? Visibility.Visible : Visibility.Collapsed;
        // Anything that isn't a bool, null included, collapses the element.
        return Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is Visibility visibility)
            return visibility == Visibility.Visible;
        return false;
    }
}

public class EnumToBoolConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value == null || parameter == null)
            return false;

        string strValue = parameter.ToString()!;
        // An undefined value of the enum gives false before any parsing is done.
        if (!Enum.IsDefined(value.GetType(), value))
            return false;

        // The parameter text is parsed as a member of the bound value's own enum type. For
        // example, "Jd" against a Platform value parses to Platform.Jd and matches only when the
        // bound value is Jd.
        object enumValue = Enum.Parse(value.GetType(), strValue);
        return enumValue.Equals(value);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        bool boolValue = value is bool b && b;
        if (boolValue && parameter != null)
        {
            string strValue = parameter.ToString()!;
            if (Enum.IsDefined(targetType, strValue))
                return Enum.Parse(targetType, strValue);
        }
        // A false value, or a parameter that names no member of the target enum, returns
        // UnsetValue, so the binding does not write to the source.
        return DependencyProperty.UnsetValue;
    }
}

public class BoolToBorderBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is bool boolValue)
        {
            // True picks the first colour. False, and any value that isn't a bool, picks the
            // second.
            return boolValue ? "#00D9FF" : "#30363D";
        }
        return "#30363D";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // This converter is one-way only, and converting back throws.
        throw new NotSupportedException();
    }
}
