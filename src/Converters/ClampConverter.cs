/*
 * Scales a double width by a ratio and bounds it, reading "ratio,min,max" from the parameter in
 * invariant culture. A non-double value, a non-string parameter, a wrong count of parts or any
 * unparsable number returns the value unchanged.
 */
using System.Globalization;
using Microsoft.UI.Xaml.Data;
namespace TorraRen.Converters;
public sealed class ClampConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        if (value is not double width || parameter is not string spec)
        {
            return value;
        }
        string[] parts = spec.Split(',');
        if (parts.Length != 3)
        {
            return value;
        }
        if (!double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double ratio) || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double min) || !double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double max))
        {
            return value;
        }
        return Clamp(width, ratio, min, max);
    }
    /// <summary>
    /// Example: width 800 with "0.5,300,500" gives 400, and width 1200 gives 600, capped to 500.
    /// Min is applied last, so max wins if min exceeds it.
    /// </summary>
    public static double Clamp(double width, double ratio, double min, double max)
    {
        return Math.Min(Math.Max(width * ratio, min), max);
    }
    /// <summary>
    /// One-way only: binding back throws.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        throw new NotImplementedException();
    }
}
