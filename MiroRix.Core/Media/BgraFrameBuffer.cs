namespace MiroRix.Core.Media;

/// <summary>
/// A tightly described top-down BGRA frame. Stride may exceed Width * 4 when an upstream
/// capture API pads rows, so conversion must respect this value instead of assuming packing.
/// </summary>
public sealed record BgraFrameBuffer(int Width, int Height, int Stride, ReadOnlyMemory<byte> Pixels);

/// <summary>
/// A frame in the NV12 format: a luma plane followed by an interleaved chroma plane.
/// </summary>
public sealed record Nv12Frame(
    int Width,
    int Height,
    int YStride,
    int UvStride,
    ReadOnlyMemory<byte> Pixels)
{
    /// <summary>
    /// The luma plane spans YStride times Height bytes; for 1920x1080 with a stride of 1920 that is
    /// 2,073,600 bytes.
    /// </summary>
    public int YPlaneLength => YStride * Height;

    public ReadOnlyMemory<byte> YPlane => Pixels[..YPlaneLength];

    /// <summary>
    /// Everything after the luma plane is treated as the interleaved chroma plane, so Pixels must
    /// not carry trailing data beyond it.
    /// </summary>
    public ReadOnlyMemory<byte> UvPlane => Pixels[YPlaneLength..];
}
