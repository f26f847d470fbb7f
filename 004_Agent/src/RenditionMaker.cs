/*
 * Turns an image file, or the largest JPEG embedded in a RAW or preview file, into a JPEG no
 * longer than 2048 pixels on its long edge, turned upright. Make picks the route: formats Skia can
 * decode go straight to Render, while RAW files are read whole and scanned by FromEmbeddedPreview,
 * which passes the largest JPEG it finds to Render. Render shrinks the image while decoding,
 * resizes it exactly, orients it with Orient, and encodes it at quality 85. A mapped Lightroom
 * orientation code takes precedence over the orientation stored in the file.
 */
using SkiaSharp;

namespace com.dalderix.Agent.Core;

public static class RenditionMaker
{
    /// <summary>
    /// The catalog's format string and the file extension are both checked against these sets,
    /// ignoring case, so either one can qualify a file.
    /// </summary>
    private static readonly HashSet<string> DirectFormats = new(StringComparer.OrdinalIgnoreCase)
    { "JPG", "JPEG", "PNG", "WEBP", "GIF", "BMP" };
    private static readonly HashSet<string> RawFormats = new(StringComparer.OrdinalIgnoreCase)
    { "RAW", "DNG" };

    public const int LongEdge = 2048;
    public const int Quality = 85;

    /// <summary>LrOrientation code → SkiaSharp origin. null = unknown/none (no transform applied).</summary>
    public static SKEncodedOrigin? FromLightroom(string? code) => code switch
    {
        "AB" => SKEncodedOrigin.TopLeft,
        "DA" => SKEncodedOrigin.LeftBottom,
        "CD" => SKEncodedOrigin.BottomRight,
        "BC" => SKEncodedOrigin.RightTop,
        "BA" => SKEncodedOrigin.TopRight,
        "DC" => SKEncodedOrigin.BottomLeft,
        "AD" => SKEncodedOrigin.LeftTop,
        "CB" => SKEncodedOrigin.RightBottom,
        _ => null,                               // "Custom" or unset → trust embedded/file EXIF
    };

    /// <summary>Derived render: decode → downsize to long edge (2048) → orient → encode JPEG q85.</summary>
    public static byte[]? Make(string path, string fileFormat, string? lightroomOrientation = null)
    {
        var origin = FromLightroom(lightroomOrientation);
        var ext = Path.GetExtension(path).TrimStart('.');

        // Directly decodable: JPEG/PNG/WebP/GIF/BMP.
        if (DirectFormats.Contains(fileFormat ?? "") || DirectFormats.Contains(ext))
        {
            using var fs = PathUtil.OpenShared(path, 65536, FileOptions.SequentialScan);
            using var data = SKData.Create(fs);
            return data is null ? null : Render(data, origin);
        }

        // RAW / DNG: use the largest embedded JPEG preview. Skia can't decode RAW container formats directly.
        if (RawFormats.Contains(fileFormat ?? "") || IsRawExtension(ext))
            return FromEmbeddedPreview(PathUtil.ReadAllBytesShared(path), origin);
        // Any other format, such as video, gives null instead of an exception.
        return null;
    }

    private static bool IsRawExtension(string ext) =>
        ext.ToUpperInvariant() is "CR2" or "CR3" or "CRW" or "NEF" or "NRW" or "ARW" or "SR2" or "SRF" or "SRW"
        or "DNG" or "RAF" or "RW2" or "ORF" or "PEF" or "3FR" or "IIQ" or "X3F";

    /// <summary>
    /// Renders from a Lightroom preview file via its largest embedded JPEG.
    /// </summary>
    public static byte[]? FromLrPreview(string lrprevPath, string? lightroomOrientation = null)
        => FromEmbeddedPreview(PathUtil.ReadAllBytesShared(lrprevPath), FromLightroom(lightroomOrientation));

    /// <summary>Find the biggest embedded JPEG preview and render it.</summary>
    public static byte[]? FromEmbeddedPreview(byte[] raw, SKEncodedOrigin? origin = null)
    {
        (int Offset, int Pixels)? best = null;
        // Each offset that starts with the bytes FF D8 FF is a possible JPEG start. The codec
        // reads only the header there to get the dimensions, so bytes that follow the image do no
        // harm.
        for (var i = 0; i + 3 < raw.Length; i++)
        {
            if (raw[i] != 0xFF || raw[i + 1] != 0xD8 || raw[i + 2] != 0xFF) continue;
            using var data = SKData.Create(new MemoryStream(raw, i, raw.Length - i, writable: false));
            using var codec = data is null ? null : SKCodec.Create(data);
            if (codec is null || codec.EncodedFormat != SKEncodedImageFormat.Jpeg) continue;
            var px = codec.Info.Width * codec.Info.Height;
            // Because the comparison is strict, the first of several equal-sized previews wins. An
            // image with zero pixels is never chosen.
            if (px > (best?.Pixels ?? 0)) best = (i, px);
        }
        if (best is null) return null;
        using var d = SKData.Create(new MemoryStream(raw, best.Value.Offset, raw.Length - best.Value.Offset, writable: false));
        return Render(d, origin);
    }

    private static byte[]? Render(SKData data, SKEncodedOrigin? origin = null)
    {
        using var codec = SKCodec.Create(data);
        if (codec is null) return null;

        var info = codec.Info;
        // A small image targets its own size. For example, an 800x600 image gives 800, so it is
        // never enlarged.
        var longEdge = Math.Min(LongEdge, Math.Max(info.Width, info.Height));

        // Shrink-on-load: pick the smallest n/8 decode whose long edge still reaches the target.
        var target = new SKSizeI(info.Width, info.Height);
        // Example for 6000x4000 with a target of 2048: the scale 1/8 gives 750 and 2/8 gives 1500,
        // both too small, so 3/8 is used and gives about 2250x1500. If no scale reaches the
        // target, the full size remains.
        for (int num = 1; num <= 8; num++)
        {
            var s = codec.GetScaledDimensions(num / 8f);
            if (Math.Max(s.Width, s.Height) >= longEdge) { target = s; break; }
        }

        using var decoded = new SKBitmap(new SKImageInfo(target.Width, target.Height,
            SKColorType.Rgba8888, SKAlphaType.Premul));
        var result = codec.GetPixels(decoded.Info, decoded.GetPixels());
        // IncompleteInput is accepted so that a truncated preview still renders with whatever
        // pixels were decoded.
        if (result != SKCodecResult.Success && result != SKCodecResult.IncompleteInput) return null;

        // Exact downscale to the long-edge target (never upscale).
        var scale = Math.Min(1f, LongEdge / (float)Math.Max(decoded.Width, decoded.Height));
        int w = Math.Max(1, (int)Math.Round(decoded.Width * scale));
        int h = Math.Max(1, (int)Math.Round(decoded.Height * scale));

        using var sized = scale < 1f
            ? decoded.Resize(new SKImageInfo(w, h), new SKSamplingOptions(SKCubicResampler.Mitchell))!
            : decoded.Copy();
        // The codec's EXIF origin is used only when no Lightroom code mapped to an origin.
        using var oriented = Orient(sized, origin ?? codec.EncodedOrigin);

        using var image = SKImage.FromBitmap(oriented);
        using var encoded = image.Encode(SKEncodedImageFormat.Jpeg, Quality);
        return encoded?.ToArray();
    }

    private static SKBitmap Orient(SKBitmap src, SKEncodedOrigin origin)
    {
        // A copy is returned here too, because the caller disposes both the input and the result.
        if (origin == SKEncodedOrigin.TopLeft) return src.Copy();
        // These four origins rotate by 90 degrees, so the output swaps width and height.
        var swap = origin is SKEncodedOrigin.LeftTop or SKEncodedOrigin.RightTop
                        or SKEncodedOrigin.RightBottom or SKEncodedOrigin.LeftBottom;
        var dst = new SKBitmap(swap ? src.Height : src.Width, swap ? src.Width : src.Height, isOpaque: false);
        using var canvas = new SKCanvas(dst);
        int W = src.Width, H = src.Height;
        // Each case sets the canvas transform so that drawing the source at 0,0 lands inside dst
        // in its corrected orientation.
        switch (origin)
        {
            case SKEncodedOrigin.TopRight: canvas.Translate(W, 0); canvas.Scale(-1, 1); break;
            case SKEncodedOrigin.BottomRight: canvas.Translate(W, H); canvas.Scale(-1, -1); break;
            case SKEncodedOrigin.BottomLeft: canvas.Translate(0, H); canvas.Scale(1, -1); break;
            case SKEncodedOrigin.LeftTop: canvas.Scale(-1, 1); canvas.RotateDegrees(90); break;
            case SKEncodedOrigin.RightTop: canvas.Translate(H, 0); canvas.RotateDegrees(90); break;
            case SKEncodedOrigin.RightBottom: canvas.Translate(H, W); canvas.Scale(1, -1); canvas.RotateDegrees(90); break;
            case SKEncodedOrigin.LeftBottom: canvas.Translate(0, W); canvas.RotateDegrees(270); break;
        }
        canvas.DrawBitmap(src, 0, 0);
        return dst;
    }
}
