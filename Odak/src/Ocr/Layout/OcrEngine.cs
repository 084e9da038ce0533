using RapidOcrNet;
using SkiaSharp;

namespace Odak.Ocr.Layout;

/// <summary>Tanınan tek bir metin parçası ve sayfa koordinatlarındaki kutusu; skor, dönüş ve bölme aralığı isteğe bağlıdır.</summary>
public readonly record struct OcrSegment(
    string Text,
    float Left,
    float Top,
    float Right,
    float Bottom,
    float Score = 1f,
    float Rotation = 0f,
    float SplitGap = 0f)
{
    /// <summary>
    /// Width is negative if Right is less than Left. No check is made here.
    /// </summary>
    public float Width => Right - Left;
    public float Height => Bottom - Top;
    /// <summary>
    /// This is the horizontal midpoint in page coordinates.
    /// </summary>
    public float CenterX => (Left + Right) / 2f;
}

/// <summary>Bir tablonun dikey ve yatay çizgi konumları ile çizgi listesi.</summary>
public sealed record TableRules(List<float> Vertical, List<float> Horizontal, List<Odak.Models.OcrRuleLine> Lines);
