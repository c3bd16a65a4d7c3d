using System.Globalization;

namespace RALNEVEX.Converters;

public class GridStatusVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType,
        object parameter, CultureInfo culture)
    {
        // Null collapses the row to zero height.
        if (object.Equals(value, null))
            return new GridLength(0);

        // Case-insensitive: "Active" or "ACTIVE" also sizes the row to its content; any other text
        // hides it.
        if (value.ToString().ToLower() == "active")
        {
            return new GridLength(1, GridUnitType.Auto);
        }
        else
        {
            return new GridLength(0);
        }
    }

    public object ConvertBack(object value, Type targetType,
        object parameter, CultureInfo culture)
    {
        throw new NotSupportedException("Only one way bindings are supported with this converter");
    }
}
