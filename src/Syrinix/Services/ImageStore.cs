using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Syrinix.Services;

/// <summary>Content-addressed store for images attached to chat messages; shared by all
/// conversations. Decodes, applies EXIF orientation and re-encodes to PNG or JPEG as needed
/// so one file is readable by every engine and renderer. Safe on any thread; no WPF
/// requirement beyond the decode/render, which <see cref="SaveAsync"/> offloads to an STA thread.</summary>
public static class ImageStore
{
    public static string Dir { get; } = Directory.CreateDirectory(Path.Combine(AppPaths.DataDir, "images")).FullName;

    /// Largest file accepted from any source.
    public const long MaxBytes = 40 << 20; //40 Mio

    // Re-encoding applies EXIF rotation and caps dimensions. Anything bigger is downscaled
    // at save time so transcoding cost is paid once.
    private const int MaxDim = 4096;
    private const long MaxStored = 12 << 20; // bigger is re-encoded
    private const int ThumbDim = 360;
    private static readonly HashSet<string> Sendable = new(StringComparer.OrdinalIgnoreCase)
        { ".png", ".jpg", ".jpeg", ".webp", ".gif", ".bmp" };

    public static bool LooksLikeImage(string name)
        => Path.GetExtension(name).ToLowerInvariant() is ".png" or ".jpg" or ".jpeg" or ".gif"
           or ".webp" or ".bmp" or ".tif" or ".tiff";

    public static string PathOf(ImageAttachment a) => Path.Combine(Dir, a.Id);
    public static bool Exists(ImageAttachment a) => File.Exists(PathOf(a));

    /// Sync core (thread-safe): decode, fix orientation, convert, deduplicate by content hash.
    public static ImageAttachment Save(byte[] data, string name)
    {
        if (data.Length == 0) throw new InvalidDataException($"{name} : vide");
        if (data.Length > MaxBytes) throw new InvalidDataException($"{name} : plus de {MaxBytes >> 20} Mio");
        var ext = Path.GetExtension(name).ToLowerInvariant();
        // Both spellings map to one extension, so the same bytes saved as .jpeg or .jpg get one
        // id.
        if (ext is ".jpeg") ext = ".jpg";

        BitmapFrame? frame = null;
        // A decode failure only decides the branch below. The exception itself is dropped.
        try { frame = Decode(data); } catch { /* undecodable → copied verbatim below; never convert what this converter can't read */ }

        int w = 0, h = 0;
        byte[] bytes;
        if (frame is not null)
        {
            var src = Upright(frame);
            w = src.PixelWidth; h = src.PixelHeight;
            // The original bytes are kept, with their orientation tag still inside. w and h are
            // the upright size.
            if (Sendable.Contains(ext) && Math.Max(frame.PixelWidth, frame.PixelHeight) <= MaxDim && data.Length <= MaxStored)
            {
                bytes = data; // already the right format
            }
            else
            {
                BitmapSource px = src;
                // For example, 8000×6000 gives a scale of 0.512 and becomes 4096×3072.
                double scale = Math.Min(1, MaxDim / (double)Math.Max(w, h));
                if (scale < 1)
                {
                    px = new TransformedBitmap(px, new ScaleTransform(scale, scale)); //au cas où le fichier est un image de taille enorme
                    w = px.PixelWidth; h = px.PixelHeight;
                }
                // PNG keeps transparency. Opaque pictures take the smaller JPEG.
                bool hasAlpha = px.Format.Masks.Count == 4 || px.Format == PixelFormats.Bgra32 || px.Format == PixelFormats.Pbgra32;
                if (hasAlpha)
                {
                    bytes = Encode(new PngBitmapEncoder(), px);
                    ext = ".png";
                }
                else
                {
                    bytes = Encode(new JpegBitmapEncoder { QualityLevel = 92 }, px);
                    ext = ".jpg";
                }
            }
        }
        else if (ext == ".webp" && data.Length <= MaxStored)
        {
            bytes = data;
        }
        else
        {
            throw new InvalidDataException($"{name} : ce convertisseur ne sait pas lire ce format (enregistrez en PNG, JPEG ou WebP)");
        }

        // The id is the first 20 hex digits of SHA-256 plus the stored extension, so the same
        // content with the same extension maps to one file.
        var id = Convert.ToHexString(SHA256.HashData(bytes))[..20].ToLowerInvariant() + ext;
        var path = Path.Combine(Dir, id);
        if (!File.Exists(path)) // content-addressed: identical pictures exist once
        {
            // Writing to a side file and then moving it means the final path never holds a partial
            // file.
            var tmp = path + ".tmp";
            File.WriteAllBytes(tmp, bytes);
            File.Move(tmp, path, overwrite: true);
        }
        return new ImageAttachment { Id = id, Name = name, Size = bytes.Length, Width = w, Height = h };
    }

    public static Task<ImageAttachment> SaveAsync(byte[] data, string name)
    {
        // Asynchronous continuations keep the awaiting code from running on the STA worker below.
        var tcs = new TaskCompletionSource<ImageAttachment>(TaskCreationOptions.RunContinuationsAsynchronously);
        var t = new Thread(() =>
        {
            try { tcs.SetResult(Save(data, name)); }
            catch (Exception ex) { tcs.SetException(ex); }
        }) { IsBackground = true };
        // The WPF imaging objects created in Save and Upright are run on their own STA thread, not
        // the caller's.
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        return tcs.Task;
    }

    /// `data:image/...;base64,...` for the engines. Only ever called for the
    /// stored format, so the MIME type is plain.
    public static string DataUrl(ImageAttachment a)
    {
        // Save only ever stores png, jpg, webp, gif or bmp, so the default covers .jpg.
        var mime = Path.GetExtension(a.Id).ToLowerInvariant() switch
        {
            ".png" => "image/png", ".webp" => "image/webp", ".gif" => "image/gif",
            ".bmp" => "image/bmp", _ => "image/jpeg"
        };
        return $"data:{mime};base64,{Convert.ToBase64String(File.ReadAllBytes(PathOf(a)))}";
    }

    /// Small data: URL for chat/task history and API responses.
    public static string Thumb(ImageAttachment a) => Thumbs.GetOrAdd(a.Id, _ =>
    {
        try
        {
            var src = Upright(Decode(File.ReadAllBytes(PathOf(a))));
            double scale = Math.Min(1, ThumbDim / (double)Math.Max(src.PixelWidth, src.PixelHeight));
            var px = scale < 1 ? new TransformedBitmap(src, new ScaleTransform(scale, scale)) : src;
            // JPEG has no alpha channel, so transparent areas are flattened onto white first.
            return "data:image/jpeg;base64," + Convert.ToBase64String(Encode(new JpegBitmapEncoder { QualityLevel = 85 }, Opaque(px)));
        }
        catch { return null; }
    });

    /// <summary>Tokens reported by the serving engine for one image, with no encoder at hand:
    /// the picture is resampled to the nearest patch-size multiple (`smart_resize`,
    /// `max_pixels` = max_tokens*32²), then that grid's patches are counted.</summary>
    public static int Tokens(ImageAttachment a, int maxTokens)
    {
        if (a.Width <= 0 || a.Height <= 0) return maxTokens / 2 + 2; // unknown picture → mid budget
        double w = a.Width, h = a.Height;
        const long minPixels = 8 * 32 * 32; // MIN_TOKENS
        long maxPixels = maxTokens * 32L * 32;
        // Each side is rounded to the nearest multiple of 32, with 32 as the minimum. For example,
        // 1000×700 gives 992×704, which is 31×22+2 = 684 tokens.
        long hb = Math.Max(32, (long)Math.Floor(w / 32 + 0.5) * 32);
        long wb = Math.Max(32, (long)Math.Floor(h / 32 + 0.5) * 32);
        if (hb * wb > maxPixels)
        {
            // Floor keeps the grid at or under maxPixels. For example, 4000×3000 with maxTokens
            // 1024 gives beta ≈ 3.38 and a 36×27 grid, which is 974 tokens.
            double beta = Math.Sqrt(h * w / (double)maxPixels);
            wb = Math.Max(32, (long)Math.Floor(h / beta / 32) * 32);
            hb = Math.Max(32, (long)Math.Floor(w / beta / 32) * 32);
        }
        else if (hb * wb < minPixels)
        {
            // Ceiling lifts the grid to at least minPixels.
            double beta = Math.Sqrt(minPixels / (double)(h * w));
            wb = (long)Math.Ceiling(h * beta / 32) * 32;
            hb = (long)Math.Ceiling(w * beta / 32) * 32;
        }
        return (int)(hb / 32 * (wb / 32)) + 2; // patch grid, plus <|vision_start|> <|vision_end|>
    }

    /// Drop images no saved message still references.
    public static void DeleteUnreferenced(IEnumerable<string> candidates, ISet<string> stillUsed)
    {
        // Failed deletes are ignored, but the cached thumbnail is still dropped.
        foreach (var id in candidates.Distinct())
        {
            if (stillUsed.Contains(id)) continue;
            try { File.Delete(Path.Combine(Dir, id)); } catch { }
            Thumbs.TryRemove(id, out _);
        }
    }

    private static readonly ConcurrentDictionary<string, string?> Thumbs = new();

    private static BitmapFrame Decode(byte[] b)
    {
        // OnLoad reads all pixels right away, and Freeze lets the frame be used from other
        // threads.
        var dec = BitmapDecoder.Create(new MemoryStream(b),
            BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile,
            BitmapCacheOption.OnLoad);
        var f = dec.Frames[0];
        f.Freeze();
        return f;
    }

    // Reads the orientation tag (what the header says the picture should be rotated by) and returns it upright.
    private static BitmapSource Upright(BitmapFrame f)
    {
        // 1 means no transform, which is also what applies when the tag is missing or unreadable.
        ushort o = 1;
        try
        {
            if (f.Metadata is BitmapMetadata md)
                foreach (var q in new[] { "/app1/ifd/{ushort=274}", "/app/{ushort=274}" })
                    if (md.ContainsQuery(q) && md.GetQuery(q) is ushort v) { o = v; break; }
        }
        catch { /* odd container: leave upright */ }

        Transform? rot = o switch
        {
            2 => new ScaleTransform(-1, 1),                     // mirrored
            3 => new RotateTransform(180),
            4 => new ScaleTransform(1, -1),
            5 => new TransformGroup { Children = { new RotateTransform(90), new ScaleTransform(-1, 1) } },
            6 => new RotateTransform(90),                       // taken portrait
            7 => new TransformGroup { Children = { new RotateTransform(270), new ScaleTransform(-1, 1) } },
            8 => new RotateTransform(270),
            _ => null
        };
        if (rot is null) return f;
        var t = new TransformedBitmap(f, rot);
        t.Freeze();
        return t;
    }

    // Transparent pixels are composited over a white background.
    private static BitmapSource Opaque(BitmapSource s)
    {
        if (s.Format == PixelFormats.Bgr24 || s.Format == PixelFormats.Bgr32 || s.Format == PixelFormats.Gray8) return s;
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, s.PixelWidth, s.PixelHeight));
            dc.DrawImage(s, new Rect(0, 0, s.PixelWidth, s.PixelHeight));
        }
        // At 96 dpi, device-independent units equal pixels, so the rectangles above cover the
        // bitmap exactly.
        var rtb = new RenderTargetBitmap(s.PixelWidth, s.PixelHeight, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(dv);
        return rtb;
    }

    private static byte[] Encode(BitmapEncoder e, BitmapSource s)
    {
        e.Frames.Add(BitmapFrame.Create(s));
        using var ms = new MemoryStream();
        e.Save(ms);
        return ms.ToArray();
    }
}
