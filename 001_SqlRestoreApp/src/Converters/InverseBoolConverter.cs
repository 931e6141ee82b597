using System;
using System.Globalization;
using System.Windows.Data;

namespace SqlRestore.App.Converters;

/// <summary>True becomes false and false becomes true, so one bool can drive two visibilities
/// (Connect shows until connected; Disconnect shows after).</summary>
public sealed class InverseBoolConverter : IValueConverter
{
    /// <summary>
    /// Anything that is not a bool, null included, is treated as false and so converts to true.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        !(value is bool b && b);

    /// <summary>
    /// Only a real false converts back to true; null or a non-bool gives false.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is bool b && !b;
}
