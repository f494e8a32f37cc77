/*
 * Negates a bool for bindings; when the target type is Visibility, true collapses the element and
 * false shows it.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace CertVault.Ui.Converters;

public class InverseBooleanConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is bool b)
        {
            if (targetType == typeof(Visibility))
            {
                return b ? Visibility.Collapsed : Visibility.Visible;
            }
            return !b;
        }
        // Non-bool input is treated as false, giving Visible or true.
        if (targetType == typeof(Visibility)) return Visibility.Visible;
        return true;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Converting back also negates and ignores the target type; non-bool input returns false.
        if (value is bool b)
        {
            return !b;
        }
        return false;
    }
}
