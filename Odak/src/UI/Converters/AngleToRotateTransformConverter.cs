/*
 * Maps a numeric angle binding value to a frozen WPF rotation transform. Values are normalized
 * into 0–360 first. Zero returns the shared identity transform, other right angles reuse the
 * static cache, and every other angle gets a newly frozen RotateTransform. The conversion is
 * one-way.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Odak.UI.Converters;

public sealed class AngleToRotateTransformConverter : IValueConverter
{
    // Freezing one shared instance per right angle avoids allocating a new
    // transform on every binding evaluation.
    private static readonly Transform[] Cached = new Transform[]
    {
        Freeze(new RotateTransform(0)),
        Freeze(new RotateTransform(90)),
        Freeze(new RotateTransform(180)),
        Freeze(new RotateTransform(270))
    };

    private static Transform Freeze(Transform t)
    {
        t.Freeze();
        return t;
    }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only boxed int, double or float are read; null, strings and any other type fall to 0, so
        // the element ends up unrotated.
        double angle = value switch
        {
            int i => i,
            double d => d,
            float f => f,
            _ => 0
        };

        // Normalize so any multiple of 90 lands on the cached set.
        angle = (angle % 360 + 360) % 360;
        // With the normalization above, -90 becomes (-90 + 360) % 360 = 270 and 450 becomes 90.
        if (angle == 0)
        {
            return Transform.Identity;
        }

        // Example: 270 % 90 == 0, so index 270 / 90 = 3 picks the cached 270-degree transform.
        if (angle % 90 == 0)
        {
            return Cached[(int)(angle / 90)];
        }

        // An angle that is not a right angle, such as 45, allocates a transform on every
        // evaluation; freezing makes it read-only like the cached ones.
        var rotateTransform = new RotateTransform(angle);
        rotateTransform.Freeze();
        return rotateTransform;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
