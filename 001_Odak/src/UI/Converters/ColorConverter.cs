using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Odak.UI.Converters;

public class ColorConverter : IValueConverter
{
    public static ColorConverter Instance = new();

    #region IValueConverter Members

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is SolidColorBrush color)
        {
            var baseColor = color.Color;
            // A missing parameter means factor 0, leaving the colour unchanged; text that is not a
            // number throws here.
            var factor = float.Parse(parameter?.ToString() ?? "0", CultureInfo.InvariantCulture);

            float source = baseColor.R;
            float target = baseColor.G;
            float destination = baseColor.B;

            // Negative factors darken toward black: -0.25 scales each channel by 0.75, so 200
            // becomes 150.
            if (factor < 0)
            {
                factor = 1 + factor;

                source *= factor;
                target *= factor;
                destination *= factor;
            }
            else
            {
                // Positive factors move each channel toward 255 by that fraction: with 0.5, 100
                // becomes 177.5 and is truncated to 177.
                source = ((255 - source) * factor) + source;
                target = ((255 - target) * factor) + target;
                destination = ((255 - destination) * factor) + destination;
            }

            return new SolidColorBrush(Color.FromRgb((byte)source, (byte)target, (byte)destination));
        }

        // Anything other than a SolidColorBrush passes through unchanged.
        return value;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }

    #endregion
}
