/*
 * Shrinks a still image so its longer side is at most 512 pixels and re-encodes it as lossless
 * WebP. The untouched input bytes come back with IsWebp false whenever the image is rejected, a
 * step fails or the WebP is not smaller. Cancellation and out-of-memory errors propagate, and any
 * other exception is logged by type name only.
 */
using System;
using System.Threading;
using SkiaSharp;

namespace CybeRia.Infrastructure;

public static class OverlayIconOptimizer
{
    public const string Variant = "h2-icon-512-v1";

    public sealed record Result(byte[] Bytes, bool IsWebp);

    public static Result Optimize(
        byte[] source,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            using var data = SKData.CreateCopy(source);
            using var codec = SKCodec.Create(data);
            // Animated images, images needing an EXIF rotation and images over 16 million pixels
            // are passed through unconverted; the product is taken in long so large dimensions
            // cannot overflow int.
            if (codec is null ||
                codec.FrameCount > 1 ||
                codec.EncodedOrigin != SKEncodedOrigin.Default ||
                codec.Info.Width <= 0 || codec.Info.Height <= 0 ||
                (long)codec.Info.Width * codec.Info.Height > 16_000_000L)
            {
                return new Result(source, false);
            }

            using var decoded = SKBitmap.Decode(codec);
            if (decoded is null)
            {
                return new Result(source, false);
            }

            // Only ever downscales: 1024x768 gives scale 0.5 and 512x384, while 300x200 gives
            // scale 1 and keeps its size.
            var scale = Math.Min(1.0, 512.0 / Math.Max(decoded.Width, decoded.Height));
            var size = new SKImageInfo(
                Math.Max(1, (int)Math.Round(decoded.Width * scale)),
                Math.Max(1, (int)Math.Round(decoded.Height * scale)));
            using var resized = scale < 1
                ? decoded.Resize(
                    size,
                    new SKSamplingOptions(codec.EncodedFormat == SKEncodedImageFormat.Jpeg
                        ? SKFilterMode.Linear
                        : SKFilterMode.Nearest))
                : null;
            using var pixels = (resized ?? decoded).PeekPixels();
            cancellationToken.ThrowIfCancellationRequested();
            using var encoded = pixels.Encode(new SKWebpEncoderOptions(
                SKWebpEncoderCompression.Lossless, 70));
            cancellationToken.ThrowIfCancellationRequested();
            // The WebP is kept only when it is strictly smaller than the input.
            return encoded is not null && encoded.Size < source.Length
                ? new Result(encoded.ToArray(), true)
                : new Result(source, false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            System.Diagnostics.Trace.TraceWarning(
                "Overlay icon conversion skipped ({0}).", exception.GetType().Name);
            return new Result(source, false);
        }
    }
}
