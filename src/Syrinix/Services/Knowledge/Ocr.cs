using RapidOcrNet;
using SkiaSharp;

namespace Syrinix.Services.Knowledge;

/// <summary>
/// Text in an image, for picture files and scanned PDF pages: RapidOcrNet runs the PP-OCRv5 models
/// (detection, orientation, Latin recognition) that its package ships and the build copies to
/// <c>models/v5</c> beside the program, on ONNX Runtime and SkiaSharp, on Windows and Linux alike.
/// </summary>
public static class Ocr
{
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static RapidOcr? engine;

    /// <summary>The recognised lines, top to bottom; "" when the image holds no text or is in a format
    /// that cannot be decoded (e.g. a PDF's raw CCITT or JBIG2 bytes).</summary>
    public static async Task<string> RecognizeAsync(byte[] image)
    {
        using var bitmap = SKBitmap.Decode(image);
        if (bitmap is null) return "";
        // One engine, one image at a time: the models load once and each run already uses every core.
        await Gate.WaitAsync();
        try
        {
            engine ??= Load();
            var result = await engine.DetectAsync(bitmap, RapidOcrOptions.Default);
            return string.Join("\n", result.TextBlocks.Select(b => b.Text.Trim()).Where(t => t.Length > 0));
        }
        finally { Gate.Release(); }
    }

    private static RapidOcr Load()
    {
        var dir = Path.Combine(AppContext.BaseDirectory, "models", "v5");
        var ocr = new RapidOcr();
        ocr.InitModels(Path.Combine(dir, "ch_PP-OCRv5_mobile_det.onnx"), Path.Combine(dir, "ch_PP-LCNet_x0_25_textline_ori_cls_mobile.onnx"),
                       Path.Combine(dir, "latin_PP-OCRv5_rec_mobile_infer.onnx"), Path.Combine(dir, "ppocrv5_latin_dict.txt"));
        return ocr;
    }
}
