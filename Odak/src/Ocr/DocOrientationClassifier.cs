/*
 * Predicts a page's rotation as 0, 90, 180 or 270 degrees with an ONNX model run on the CPU.
 * PredictAngle calls Preprocess to scale the bitmap so its short side is 256 pixels, cut a
 * centered 224×224 square and pack ImageNet-normalized RGB into a 1×3×224×224 tensor. It then runs
 * the session and maps the highest-scoring output index through Labels. The session and its input
 * name are built once in the constructor and released by Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using SkiaSharp;

namespace Odak.Ocr;

/// <summary>
/// PP-LCNet_x1_0_doc_ori orientation classifier (4-class: 0/90/180/270).
/// Uses ONNX Runtime with CPU execution provider.
/// </summary>
public sealed class DocOrientationClassifier : IDisposable
{
    private readonly InferenceSession _session;
    private readonly string _inputName;

    // Preprocessing constants (ImageNet normalization)
    private static readonly float[] Mean = { 0.485f, 0.456f, 0.406f };
    private static readonly float[] Std = { 0.229f, 0.224f, 0.225f };
    private const int Crop = 224;
    private const int ResizeShort = 256;
    private static readonly int[] Labels = { 0, 90, 180, 270 };

    public DocOrientationClassifier(string modelPath)
    {
        // Intra-op threads are a quarter of the cores, kept between 1 and 2; for example, 8 cores
        // give 2 and 4 cores give 1.
        using var opts = new SessionOptions()
        {
            IntraOpNumThreads = Math.Clamp(Environment.ProcessorCount / 4, 1, 2),
            InterOpNumThreads = 1,
            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL
        };
        opts.AddSessionConfigEntry("session.intra_op.allow_spinning", "0");
        opts.AddSessionConfigEntry("session.inter_op.allow_spinning", "0");

        _session = new InferenceSession(modelPath, opts);
        // Only the model's first input is fed, so the model must take a single image tensor.
        _inputName = _session.InputMetadata.Keys.First();
    }

    /// <summary>
    /// Returns the predicted rotation angle in degrees (0, 90, 180, or 270).
    /// </summary>
    public int PredictAngle(SKBitmap src)
    {
        var input = Preprocess(src);
        var inputs = new List<NamedOnnxValue>
        {
            NamedOnnxValue.CreateFromTensor(_inputName, input)
        };

        using var outputs = _session.Run(inputs);
        var first = outputs.First();
        var probs = first.AsEnumerable<float>().ToArray();

        int maxIdx = 0;
        // Scores past the fourth are ignored, so Labels[maxIdx] stays in range.
        int classCount = Math.Min(probs.Length, Labels.Length);
        for (int i = 1; i < classCount; i++)
            if (probs[i] > probs[maxIdx]) maxIdx = i;

        return Labels[maxIdx];
    }

    private static DenseTensor<float> Preprocess(SKBitmap src)
    {
        int w = src.Width, h = src.Height;
        int shortSide = Math.Min(w, h);
        float scale = (float)ResizeShort / shortSide;
        // Math.Max keeps both sides at least 224 so the crop fits; for example, 800×600 scales by
        // 256/600 to 341×256.
        int newW = Math.Max(Crop, (int)Math.Round(w * scale));
        int newH = Math.Max(Crop, (int)Math.Round(h * scale));

        using var resized = new SKBitmap(newW, newH);
        using (var canvas = new SKCanvas(resized))
            canvas.DrawBitmap(src, new SKRect(0, 0, w, h), new SKRect(0, 0, newW, newH));

        // Centers the crop; for the 341×256 example, left is 58 and top is 16.
        int left = (newW - Crop) / 2;
        int top = (newH - Crop) / 2;

        var pixels = resized.Pixels;
        var tensor = new DenseTensor<float>(new[] { 1, 3, Crop, Crop });
        var span = tensor.Buffer.Span;
        int planeSize = Crop * Crop;

        for (int y = 0; y < Crop; y++)
        {
            // Pixels is row-major, so a crop row starts at (top + y) * newW + left.
            int rowBase = (top + y) * newW + left;
            int tensorRow = y * Crop;
            for (int x = 0; x < Crop; x++)
            {
                var p = pixels[rowBase + x];
                int tIdx = tensorRow + x;
                // Channels are written as separate planes in R, G, B order, each a full 224×224
                // block.
                span[tIdx] = (p.Red / 255f - Mean[0]) / Std[0];
                span[planeSize + tIdx] = (p.Green / 255f - Mean[1]) / Std[1];
                span[2 * planeSize + tIdx] = (p.Blue / 255f - Mean[2]) / Std[2];
            }
        }

        return tensor;
    }

    public void Dispose() => _session.Dispose();
}
