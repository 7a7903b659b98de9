using System.Globalization;
using System.Windows.Data;

namespace TitanPaint.App.Views;

/// <summary>
/// True when the bound value, as text, equals the converter parameter: lights the tool button,
/// mode button or page entry whose name or number the parameter holds. One-way only.
/// </summary>
public sealed class EqualsConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value?.ToString() == parameter?.ToString();

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
