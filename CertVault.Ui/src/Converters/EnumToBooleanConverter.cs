/*
 * Compares an enum value's name with the converter parameter, and converts true back by parsing
 * the parameter into the target enum type.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace CertVault.Ui.Converters;

public class EnumToBooleanConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (parameter == null) return false;
        var parameterString = parameter.ToString();
        if (string.IsNullOrEmpty(parameterString)) return false;
        
        if (value == null) return false;
        // Names match case-sensitively: value Pem with parameter "Pem" gives true, but "pem" gives
        // false.
        return value.ToString() == parameterString;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (parameter == null) return Binding.DoNothing;
        // False leaves the bound property untouched.
        if (!(bool)value) return Binding.DoNothing;
        
        return Enum.Parse(targetType, parameter.ToString() ?? string.Empty);
    }
}
