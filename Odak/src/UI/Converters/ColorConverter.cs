/*
 * Turns a SolidColorBrush into a lighter or darker opaque brush, with the converter parameter as a
 * signed factor. Negative factors scale each channel toward black and positive ones blend each
 * channel toward 255. Any other bound value passes through unchanged.
 */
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
            // A null parameter parses as 0, which leaves the channels as they are. The invariant
            // culture keeps "0.5" readable under comma-decimal locales.
            var factor = float.Parse(parameter?.ToString() ?? "0", CultureInfo.InvariantCulture);

            float red = baseColor.R;
            float green = baseColor.G;
            float blue = baseColor.B;

            if (factor < 0)
            {
                // Darkening example: factor -0.2 becomes 0.8, so a red of 200 becomes 160.
                factor = 1 + factor;

                red *= factor;
                green *= factor;
                blue *= factor;
            }
            else
            {
                // Lightening example: factor 0.5 with red 100 gives 155 * 0.5 + 100 = 177.5, which
                // the byte cast truncates to 177.
                red = ((255 - red) * factor) + red;
                green = ((255 - green) * factor) + green;
                blue = ((255 - blue) * factor) + blue;
            }

            // FromRgb builds an opaque color, so the source brush's alpha and opacity are not
            // carried over.
            return new SolidColorBrush(Color.FromRgb((byte)red, (byte)green, (byte)blue));
        }

        return value;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }

    #endregion
}
