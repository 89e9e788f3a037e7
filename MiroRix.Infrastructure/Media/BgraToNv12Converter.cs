using MiroRix.Core.Media;

namespace MiroRix.Infrastructure.Media;

/// <summary>
/// Converts top-down BGRA to NV12 with BT.601 limited-range coefficients, which is what the
/// Media Foundation H.264 encoder expects by default.
/// </summary>
public sealed class BgraToNv12Converter : IColorConverter
{
    public Nv12Frame Convert(BgraFrameBuffer source)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (source.Width <= 0 || source.Height <= 0 || source.Stride < checked(source.Width * 4) ||
            source.Pixels.Length < checked(source.Stride * (source.Height - 1) + source.Width * 4))
        {
            throw new ArgumentException("Invalid BGRA frame dimensions.", nameof(source));
        }

        var width = source.Width;
        var height = source.Height;
        // Odd sizes round the chroma plane up, so the last column or row gets its own sample.
        var chromaWidth = (width + 1) / 2;
        var chromaHeight = (height + 1) / 2;
        var uvStride = chromaWidth * 2;
        var output = new byte[checked(width * height + uvStride * chromaHeight)];
        var pixels = source.Pixels.Span;

        for (var y = 0; y < height; y++)
        {
            var row = pixels.Slice(y * source.Stride, width * 4);
            var luma = output.AsSpan(y * width, width);
            for (var x = 0; x < width; x++)
            {
                var offset = x * 4;
                luma[x] = (byte)(((66 * row[offset + 2] + 129 * row[offset + 1] + 25 * row[offset] + 128) >> 8) + 16);
            }
        }

        var chroma = output.AsSpan(width * height);
        for (var cy = 0; cy < chromaHeight; cy++)
        {
            // Each chroma sample averages its 2x2 block; at an odd edge the block is clamped to
            // the pixels that exist.
            var top = cy * 2;
            var bottom = Math.Min(top + 1, height - 1);
            for (var cx = 0; cx < chromaWidth; cx++)
            {
                var left = cx * 2;
                var right = Math.Min(left + 1, width - 1);
                var a = top * source.Stride + left * 4;
                var b = top * source.Stride + right * 4;
                var c = bottom * source.Stride + left * 4;
                var d = bottom * source.Stride + right * 4;
                // Rounding to the nearest average of the four samples keeps flat colours exact.
                var blue = (pixels[a] + pixels[b] + pixels[c] + pixels[d] + 2) / 4;
                var green = (pixels[a + 1] + pixels[b + 1] + pixels[c + 1] + pixels[d + 1] + 2) / 4;
                var red = (pixels[a + 2] + pixels[b + 2] + pixels[c + 2] + pixels[d + 2] + 2) / 4;
                chroma[cy * uvStride + cx * 2] = (byte)(((-38 * red - 74 * green + 112 * blue + 128) >> 8) + 128);
                chroma[cy * uvStride + cx * 2 + 1] = (byte)(((112 * red - 94 * green - 18 * blue + 128) >> 8) + 128);
            }
        }

        return new Nv12Frame(width, height, width, uvStride, output);
    }
}
