/*
 * Turns a bool into Visible or Collapsed for WPF bindings; converting back, only Visible gives
 * true, so Hidden and Collapsed both give false.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace CertVault.Ui.Converters;

public class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var boolVal = false;
        // Null or non-bool input collapses the element.
        if (value is bool b) boolVal = b;
        return boolVal ? Visibility.Visible : Visibility.Collapsed;
    }
    
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is Visibility v)
            return v == Visibility.Visible;
        return false;
    }
}
