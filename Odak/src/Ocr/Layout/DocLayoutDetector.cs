/*
 * Runs a document-layout ONNX model on a page bitmap and returns labelled region boxes in page
 * coordinates. The constructor reads labels and preprocessing settings from inference.yml in the
 * model folder through ParseConfig and ReadList, then opens inference.onnx, so both files must
 * exist. Detect resizes and normalizes the bitmap through Preprocess, feeds it to the session with
 * fixed shape inputs, scales the boxes back to page size and hands them to Suppress. Suppress
 * drops duplicates by IoU, flags page-sized images as background and removes regions nested in
 * certain labels using Containment. The session is held until Dispose.
 */
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using SkiaSharp;
using System.Globalization;
using System.IO;

namespace Odak.Ocr.Layout;

public sealed class DocLayoutDetector : IDisposable
{
    private readonly InferenceSession _session;
    /// <summary>
    /// Class names indexed by the model's class id, filled from label_list or replaced by
    /// CanonicalLabels in the constructor.
    /// </summary>
    private readonly List<string> _labels = new();
    /// <summary>
    /// Model input size; ParseConfig reads target_size as height then width and restores 800x800 if
    /// either value is not positive.
    /// </summary>
    private int _targetW = 800, _targetH = 800;
    /// <summary>
    /// Per-channel RGB normalization; both arrays stay at these defaults unless the yml gives at
    /// least three values.
    /// </summary>
    private float[] _mean = new float[3];
    private float[] _std = new float[] { 1f, 1f, 1f };
    private bool _isScale = true;
    /// <summary>
    /// Read from draw_threshold and shown in ConfigSummary only; Detect filters scores with
    /// ReferenceThreshold instead.
    /// </summary>
    private float _threshold = 0.5f;
    private bool _labelsCanonicalized;
    private const float ReferenceThreshold = 0.3f;

    public string ConfigSummary =>
        string.Create(CultureInfo.InvariantCulture, $"Etiket: {_labels.Count}{(_labelsCanonicalized ? " (düzeltildi)" : "")}, Giriş: {_targetW}x{_targetH}, is_scale: {_isScale}, mean: [{string.Join(", ", _mean.Select(v => v.ToString(CultureInfo.InvariantCulture)))}], std: [{string.Join(", ", _std.Select(v => v.ToString(CultureInfo.InvariantCulture)))}], yml eşik: {_threshold}, kullanılan eşik: {ReferenceThreshold}");

    // Yml'deki etiket listesi bu uzunlukta olup yinelenen adlar içeriyorsa, sıralı bu liste kullanılır.
    private static readonly string[] CanonicalLabels = new[]
    {
        "abstract", "algorithm", "aside_text", "chart", "content", "display_formula", "doc_title",
        "figure_title", "footer", "footer_image", "footnote", "formula_number", "header", "header_image",
        "image", "inline_formula", "number", "paragraph_title", "reference", "reference_content",
        "seal", "table", "text", "vertical_text", "vision_footnote"
    };

    // Bu etiketlerden birinin içinde %90 oranında kalan diğer bölgeler atılır.
    private static readonly HashSet<string> LargeMergeLabels = new(StringComparer.OrdinalIgnoreCase)
        { "doc_title", "display_formula", "chart", "inline_formula", "paragraph_title" };

    public DocLayoutDetector(string modelDir)
    {
        ParseConfig(Path.Combine(modelDir, "inference.yml"));
        // Replacement needs both conditions: a list of exactly the canonical length that also
        // repeats a name case-insensitively. A distinct list of that length, or a duplicated list
        // of another length, is kept as read.
        if (_labels.Count == CanonicalLabels.Length && _labels.Distinct(StringComparer.OrdinalIgnoreCase).Count() < _labels.Count)
        {
            _labels.Clear();
            _labels.AddRange(CanonicalLabels);
            _labelsCanonicalized = true;
        }
        // Intra-op threads are half the processor count, kept between 1 and 8; for example 12
        // processors give 6 and 2 processors give 1.
        using var options = new SessionOptions
        {
            IntraOpNumThreads = Math.Clamp(Environment.ProcessorCount / 2, 1, 8),
            InterOpNumThreads = 1,
            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL
        };
        // Spinning is turned off for both thread pools, so idle worker threads do not busy-wait
        // between runs.
        options.AddSessionConfigEntry("session.intra_op.allow_spinning", "0");
        options.AddSessionConfigEntry("session.inter_op.allow_spinning", "0");
        _session = new InferenceSession(Path.Combine(modelDir, "inference.onnx"), options);
    }

    public List<LayoutRegion> Detect(SKBitmap src)
    {
        int pageW = src.Width, pageH = src.Height;
        // Görüntü hedef boyuta ölçeklenir; bulunan kutular sayfa koordinatlarına geri çevrilir.
        var inputs = new List<NamedOnnxValue>();
        // Each model input is filled by matching its lower-cased name: im_shape gets the target
        // height and width, scale_factor gets 1 and 1, and any other name receives a freshly
        // preprocessed image tensor.
        foreach (var name in _session.InputMetadata.Keys)
        {
            string n = name.ToLowerInvariant();
            if (n.Contains("im_shape"))
                inputs.Add(NamedOnnxValue.CreateFromTensor(name,
                    new DenseTensor<float>(new[] { (float)_targetH, _targetW }, new[] { 1, 2 })));
            else if (n.Contains("scale_factor"))
                inputs.Add(NamedOnnxValue.CreateFromTensor(name,
                    new DenseTensor<float>(new[] { 1f, 1f }, new[] { 1, 2 })));
            else
                inputs.Add(NamedOnnxValue.CreateFromTensor(name, Preprocess(src)));
        }

        var regions = new List<LayoutRegion>();
        using var outputs = _session.Run(inputs);
        // Çıktı satırları: sınıf, skor, sol, üst, sağ, alt, [sıra].
        foreach (var o in outputs)
        {
            // Outputs that are not 2-D float tensors with at least six columns are skipped, so the
            // first qualifying tensor is the one read.
            if (o.Value is not Tensor<float> t || t.Dimensions.Length != 2 || t.Dimensions[1] < 6) continue;
            int n = t.Dimensions[0];
            int stride = t.Dimensions[1];
            // Example: a 1600x1200 page with an 800x800 target gives rx 2 and ry 1.5, so a model x
            // of 100 maps to 200 and a y of 100 to 150.
            float rx = (float)pageW / _targetW, ry = (float)pageH / _targetH;
            for (int i = 0; i < n; i++)
            {
                int cls = (int)t[i, 0];
                float score = t[i, 1];
                // Negative class ids and scores under 0.3 are discarded before any coordinate
                // work.
                if (cls < 0 || score < ReferenceThreshold) continue;
                float l = Math.Clamp(t[i, 2] * rx, 0, pageW);
                float tp = Math.Clamp(t[i, 3] * ry, 0, pageH);
                float r = Math.Clamp(t[i, 4] * rx, 0, pageW);
                float b = Math.Clamp(t[i, 5] * ry, 0, pageH);
                // After clamping to the page, boxes narrower or shorter than 2 pixels are dropped.
                if (r - l < 2 || b - tp < 2) continue;
                regions.Add(new LayoutRegion
                {
                    Label = cls < _labels.Count ? _labels[cls] : cls.ToString(CultureInfo.InvariantCulture),
                    Score = score,
                    Left = l, Top = tp, Right = r, Bottom = b,
                    Order = stride >= 7 ? t[i, 6] : -1
                });
            }
            break; // yalnızca ilk uygun çıktı tensörü okunur
        }
        return Suppress(regions, pageW, pageH);
    }

    private DenseTensor<float> Preprocess(SKBitmap src)
    {
        // The bitmap is stretched to exactly the target size without keeping its aspect ratio,
        // which is why Detect scales x and y by separate factors.
        var dst = new SKImageInfo(_targetW, _targetH, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        using var resized = src.Resize(dst, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear))
            ?? throw new InvalidOperationException("Layout: görüntü yeniden boyutlandırılamadı.");
        var pixels = resized.Pixels;
        var tensor = new DenseTensor<float>(new[] { 1, 3, _targetH, _targetW });
        var span = tensor.Buffer.Span;
        // The tensor is laid out as planes: all red values, then all green, then all blue, each
        // plane holding width times height values.
        int plane = _targetW * _targetH;
        // With is_scale, byte values 0-255 become 0-1 before mean and std apply; for example red
        // 255 with mean 0.5 and std 0.5 gives 1.
        float scale = _isScale ? 1f / 255f : 1f;
        for (int i = 0; i < plane; i++)
        {
            var p = pixels[i];
            span[i] = ((p.Red * scale) - _mean[0]) / _std[0];
            span[plane + i] = ((p.Green * scale) - _mean[1]) / _std[1];
            span[2 * plane + i] = ((p.Blue * scale) - _mean[2]) / _std[2];
        }
        return tensor;
    }

    // Skora göre sıralı NMS: aynı etikette IoU >= 0.6, farklı etikette IoU >= 0.98 kopya sayılır.
    // Sayfanın neredeyse tamamını kaplayan "image" bölgeleri arka plan olarak işaretlenir.
    // Büyük birleştirme etiketlerinin içinde kalan bölgeler atılır.
    private static List<LayoutRegion> Suppress(List<LayoutRegion> regions, int pageW, int pageH)
    {
        var kept = new List<LayoutRegion>();
        // Regions are taken by descending score, so in each duplicate pair the higher-scoring box
        // survives.
        foreach (var r in regions.OrderByDescending(x => x.Score))
        {
            bool dup = false;
            foreach (var k in kept)
            {
                float thr = string.Equals(r.Label, k.Label, StringComparison.OrdinalIgnoreCase) ? 0.6f : 0.98f;
                if (IoU(r, k) >= thr) { dup = true; break; }
            }
            if (!dup) kept.Add(r);
        }
        if (kept.Count > 1)
        {
            // Landscape pages use the lower ratio; on a 1000x800 page an image must exceed 0.82
            // times 800000, that is 656000, to become background.
            float areaThr = pageW > pageH ? 0.82f : 0.93f;
            float pageArea = (float)pageW * pageH;
            // Background marking happens only when more than one region survived, so a single
            // full-page image keeps its flag unset.
            kept = kept.Select(r => string.Equals(r.Label, "image", StringComparison.OrdinalIgnoreCase)
                    && r.Area > areaThr * pageArea
                    ? new LayoutRegion
                    {
                        Label = r.Label, Score = r.Score,
                        Left = r.Left, Top = r.Top, Right = r.Right, Bottom = r.Bottom,
                        Order = r.Order, Background = true
                    }
                    : r)
                .ToList();
        }
        bool[] keep = Enumerable.Repeat(true, kept.Count).ToArray();
        // A container already marked for removal is skipped, so it cannot remove regions it
        // contains.
        for (int a = 0; a < kept.Count; a++)
        {
            if (!keep[a] || !LargeMergeLabels.Contains(kept[a].Label)) continue;
            // Containment is measured against the container's own box, so a region whose area lies
            // at least 90 percent inside it is removed, whatever its label, including other
            // container labels.
            for (int b = 0; b < kept.Count; b++)
                if (b != a && Containment(kept[b], kept[a]) >= 0.9f) keep[b] = false;
        }
        return kept.Where((r, i) => keep[i]).ToList();
    }

    /// Return value of the shared area that is included in the 0-1 range (internal) / Area.
    private static float Containment(LayoutRegion inner, LayoutRegion outer)
    {
        float w = Math.Min(inner.Right, outer.Right) - Math.Max(inner.Left, outer.Left);
        float h = Math.Min(inner.Bottom, outer.Bottom) - Math.Max(inner.Top, outer.Top);
        // Non-overlapping pairs and inner boxes with no area return 0 instead of dividing by zero.
        if (w <= 0 || h <= 0 || inner.Area <= 0) return 0;
        return (w * h) / inner.Area;
    }

    private static float IoU(LayoutRegion a, LayoutRegion b)
    {
        float iw = Math.Min(a.Right, b.Right) - Math.Max(a.Left, b.Left);
        float ih = Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Top, b.Top);
        if (iw <= 0 || ih <= 0) return 0;
        float inter = iw * ih;
        // The union is both areas minus the overlap counted twice; disjoint boxes returned 0
        // above.
        return inter / (a.Area + b.Area - inter);
    }

    private void ParseConfig(string path)
    {
        // Düz "anahtar: değer" satırları okunur; her anahtarın yalnızca ilk geçerli değeri alınır.
        var lines = File.ReadAllLines(path);
        bool gotLabels = false, gotSize = false, gotMean = false, gotStd = false, gotScale = false, gotThr = false;
        for (int i = 0; i < lines.Length; i++)
        {
            string raw = lines[i].Trim();
            // A leading "- " is stripped so keys written as YAML list entries are matched like
            // plain keys.
            string s = raw.StartsWith("- ") ? raw[2..].TrimStart() : raw;
            if (!gotLabels && s.StartsWith("label_list:"))
            {
                _labels.AddRange(ReadList(lines, ref i, s));
                gotLabels = true;
            }
            else if (!gotSize && s.StartsWith("target_size:"))
            {
                var v = ReadList(lines, ref i, s);
                // A target_size with fewer than two values is ignored and a later target_size line
                // may still set it.
                if (v.Count >= 2) { _targetH = (int)ParseFloat(v[0]); _targetW = (int)ParseFloat(v[1]); gotSize = true; }
            }
            else if (!gotMean && s.StartsWith("mean:"))
            {
                var v = ReadList(lines, ref i, s);
                if (v.Count >= 3) { _mean = v.Take(3).Select(ParseFloat).ToArray(); gotMean = true; }
            }
            else if (!gotStd && s.StartsWith("std:"))
            {
                var v = ReadList(lines, ref i, s);
                if (v.Count >= 3) { _std = v.Take(3).Select(ParseFloat).ToArray(); gotStd = true; }
            }
            else if (!gotScale && s.StartsWith("is_scale:"))
            {
                // Any value ending in "true", case-insensitively, turns scaling on; every other
                // value turns it off.
                _isScale = s.EndsWith("true", StringComparison.OrdinalIgnoreCase); gotScale = true;
            }
            else if (!gotThr && s.StartsWith("draw_threshold:"))
            {
                // ParseFloat throws on a value that is not an invariant-culture number, which
                // aborts construction.
                _threshold = ParseFloat(s[(s.IndexOf(':') + 1)..]); gotThr = true;
            }
        }
        if (_targetW <= 0 || _targetH <= 0) { _targetW = 800; _targetH = 800; }
    }

    // Satır içi "[a, b]" listesini ya da ardından gelen "- öğe" satırlarını okur.
    private static List<string> ReadList(string[] lines, ref int i, string header)
    {
        var items = new List<string>();
        // Everything after the first colon is examined; an empty remainder means the items follow
        // on later lines.
        string rest = header[(header.IndexOf(':') + 1)..].Trim();
        if (rest.StartsWith('['))
        {
            // Brackets are trimmed from both ends and the text split on commas, so nested or
            // quoted commas are not supported; empty pieces are skipped.
            foreach (string part in rest.Trim('[', ']').Split(','))
            {
                string t = part.Trim().Trim('\'', '"');
                if (t.Length > 0) items.Add(t);
            }
            return items;
        }
        while (i + 1 < lines.Length)
        {
            var t = lines[i + 1].Trim();
            // Reading stops at the first line that is not a "- item", is a nested "- -" entry or
            // contains a colon, which marks the next key.
            if (!t.StartsWith("- ") || t.StartsWith("- -") || t.Contains(':')) break;
            items.Add(t[2..].Trim().Trim('\'', '"'));
            // The shared index advances past each consumed item so ParseConfig does not read those
            // lines again.
            i++;
        }
        return items;
    }

    /// <summary>
    /// Invariant culture keeps decimal points parsing the same on every system locale.
    /// </summary>
    private static float ParseFloat(string s) => float.Parse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);

    /// <summary>
    /// Disposing releases the ONNX session; Detect cannot be used afterwards.
    /// </summary>
    public void Dispose() => _session.Dispose();
}
