/*
 * Passes the available width through only when it is finite and positive and the item count is a
 * positive int; wrong types, arity or values give 0.
 */
namespace RENLAVO.Backup.App;

public sealed class StorageStripWidthConverter : System.Windows.Data.IMultiValueConverter {
    public object Convert(object[] values, Type targetType, object? parameter,
        System.Globalization.CultureInfo culture)
        => values is [double available, int count] && double.IsFinite(available)
        && available > 0 && count > 0 ? available : 0d;

    public object[] ConvertBack(object value, Type[] targetTypes, object? parameter,
        System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
