/*
 * PDF export settings in which one quality level sets both raster DPI and JPEG quality; for
 * example, Medium gives 170 and 75.
 */
namespace Odak.Models
{

    public sealed class PdfSaveOptions
    {
        public static readonly string[] Versions = ["1.4", "1.5", "1.6", "1.7", "2.0"];

        public PdfQuality Quality { get; set; } = PdfQuality.Medium;
        public int RasterDpi => Quality switch
        {
            PdfQuality.Low => 100,
            PdfQuality.High => 300,
            _ => 170
        };
        public int JpegQuality => Quality switch
        {
            PdfQuality.Low => 50,
            PdfQuality.High => 90,
            _ => 75
        };
        public bool PdfA { get; set; } = true;
        public string Version { get; set; } = "1.7";

        // PDF/A açıkken 2.0 yerine 1.7 kullanılır.
        public string EffectiveVersion => PdfA && Version == "2.0" ? "1.7" : Version;

        /// <summary>
        /// A shallow copy duplicates all three instance properties, while the static Versions array
        /// stays shared.
        /// </summary>
        public PdfSaveOptions Clone() => (PdfSaveOptions)MemberwiseClone();
    }
}
