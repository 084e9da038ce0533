/*
 * PageObject is a movable, rotatable, flippable image on a page whose transform is captured as a
 * PageObjectState value and restored with Apply.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;

namespace Odak.Models;

/// <summary>An object placed on a page.</summary>
public sealed class PageObject
{
    /// <summary>The image as PNG bytes.</summary>
    public byte[] Png { get; set; } = Array.Empty<byte>();

    public string Kind { get; set; } = string.Empty;

    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public double Rotation { get; set; }

    public bool FlipX { get; set; }
    public bool FlipY { get; set; }

    public double OriginalWidth { get; set; }
    public double OriginalHeight { get; set; }

    /// <summary>
    /// Width and height are floored at 1, so a 0 by 0 object still yields a 1 by 1 rectangle.
    /// </summary>
    public Rect Bounds => new(X, Y, Math.Max(1, Width), Math.Max(1, Height));
    /// <summary>
    /// Uses the raw size, so it can differ from the centre of Bounds when a dimension is below 1.
    /// </summary>
    public Point Center => new(X + Width / 2, Y + Height / 2);

    /// <summary>A value snapshot of the object.</summary>
    public PageObjectState State => new(Png, X, Y, Width, Height, Rotation, FlipX, FlipY);

    /// <summary>
    /// Restores only the eight fields a state holds, leaving Kind and the original size unchanged.
    /// </summary>
    public void Apply(PageObjectState s)
    {
        Png = s.Png; X = s.X; Y = s.Y;
        Width = s.Width; Height = s.Height;
        Rotation = s.Rotation; FlipX = s.FlipX; FlipY = s.FlipY;
    }

    /// <summary>
    /// The Png array reference is shared rather than copied, so both objects point at the same
    /// bytes.
    /// </summary>
    public PageObject Clone() => new()
    {
        Png = Png, X = X, Y = Y, Width = Width, Height = Height,
        Rotation = Rotation, FlipX = FlipX, FlipY = FlipY, Kind = Kind,
        OriginalWidth = OriginalWidth, OriginalHeight = OriginalHeight
    };
}

/// <summary>Value snapshot of a page object's image and transform.</summary>
public readonly record struct PageObjectState(byte[] Png, double X, double Y, double Width, double Height,
                                              double Rotation, bool FlipX, bool FlipY);
