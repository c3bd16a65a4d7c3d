using System.Globalization;

namespace RALNEVEX.Converters;

partial class StringNullOrEmptyBoolConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Non-string values count as empty and give false; whitespace-only strings also give
        // false.
        return !string.IsNullOrWhiteSpace(value as string);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException("StringNullOrEmptyBoolConverter only converts one way.");
    }
}
