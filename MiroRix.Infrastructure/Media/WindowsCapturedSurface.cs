/*
 * Pairs a captured Direct3D surface with its capture timestamp and ties its lifetime to an owning
 * object. Disposing the wrapper disposes that owner, which for a capture frame is the frame
 * itself.
 */
namespace MiroRix.Infrastructure.Media;

public sealed class WindowsCapturedSurface : IDisposable
{
    private readonly IDisposable owner;

    public WindowsCapturedSurface(Windows.Graphics.Capture.Direct3D11CaptureFrame frame)
        : this(frame.Surface, frame, frame.SystemRelativeTime) { }

    public WindowsCapturedSurface(
        Windows.Graphics.DirectX.Direct3D11.IDirect3DSurface surface,
        IDisposable owner,
        TimeSpan systemRelativeTime)
    {
        Surface = surface;
        this.owner = owner;
        SystemRelativeTime = systemRelativeTime;
    }

    public Windows.Graphics.DirectX.Direct3D11.IDirect3DSurface Surface { get; }
    public TimeSpan SystemRelativeTime { get; }

    public void Dispose() => owner.Dispose();
}
