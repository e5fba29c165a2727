/*
 * Returns true when the bound value is an int greater than 5 and false for anything else,
 * including null; conversion back is unsupported.
 */
namespace RENLAVO.Backup.App;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

public sealed class StorageCardLayoutConverter : System.Windows.Data.IValueConverter {
    public object Convert(object value, Type targetType, object? parameter,
        System.Globalization.CultureInfo culture)
        => value is int count && count > 5;

    public object ConvertBack(object value, Type targetType, object? parameter,
        System.Globalization.CultureInfo culture) => throw new NotSupportedException();
}
