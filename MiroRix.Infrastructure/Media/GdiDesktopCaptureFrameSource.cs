using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using MiroRix.Core.Media;

namespace MiroRix.Infrastructure.Media;

/// <summary>
/// Captures the whole virtual screen through GDI. Unlike Windows.Graphics.Capture it draws no
/// capture border, and it needs nothing beyond user32 and gdi32.
/// </summary>
public sealed class GdiDesktopCaptureFrameSource : IScreenFrameSource
{
    private const int SmXVirtualScreen = 76;
    private const int SmYVirtualScreen = 77;
    private const int SmCxVirtualScreen = 78;
    private const int SmCyVirtualScreen = 79;
    private const int Halftone = 4;
    private const uint SrcCopy = 0x00CC0020;
    private const uint CaptureBlt = 0x40000000;
    private readonly Action<int>? _recordCapture;
    private readonly CaptureBoostSignal? _boost;
    private readonly Func<StreamProfile>? _profile;

    public GdiDesktopCaptureFrameSource(
        Action<int>? recordCapture = null,
        CaptureBoostSignal? boost = null,
        Func<StreamProfile>? profile = null)
    {
        _recordCapture = recordCapture;
        _boost = boost;
        _profile = profile;
    }

    public async IAsyncEnumerable<CapturedFrame> CaptureAsync(
        StreamProfile profile,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var sequence = 0L;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The profile is re-read for every frame so CPU-driven resolution changes apply at once.
            var current = _profile?.Invoke() ?? profile;
            var started = Stopwatch.GetTimestamp();
            var frame = Capture(++sequence, current);
            _recordCapture?.Invoke((int)Stopwatch.GetElapsedTime(started).TotalMilliseconds);
            yield return frame;

            var interval = TimeSpan.FromSeconds(1.0 / Math.Max(1, current.FramesPerSecond));
            // Input asks for a boost so the next frame shows its effect without a full interval.
            if (_boost is null) await Task.Delay(interval, cancellationToken).ConfigureAwait(false);
            else await _boost.WaitAsync(interval, cancellationToken).ConfigureAwait(false);
        }
    }

    private static CapturedFrame Capture(long sequence, StreamProfile profile)
    {
        var left = GetSystemMetrics(SmXVirtualScreen);
        var top = GetSystemMetrics(SmYVirtualScreen);
        var screenWidth = GetSystemMetrics(SmCxVirtualScreen);
        var screenHeight = GetSystemMetrics(SmCyVirtualScreen);
        if (screenWidth <= 0 || screenHeight <= 0)
            throw new InvalidOperationException("The virtual screen has no size.");
        // Fit inside the profile with the aspect kept; the encoder needs even sizes.
        var scale = Math.Min(1.0, Math.Min(profile.Width / (double)screenWidth, profile.Height / (double)screenHeight));
        var width = Math.Max(2, (int)(screenWidth * scale) & ~1);
        var height = Math.Max(2, (int)(screenHeight * scale) & ~1);

        var screen = GetDC(nint.Zero);
        if (screen == nint.Zero) throw new InvalidOperationException("The screen device context is unavailable.");
        var memory = nint.Zero;
        var bitmap = nint.Zero;
        var previous = nint.Zero;
        try
        {
            memory = CreateCompatibleDC(screen);
            // A negative height makes the DIB top-down, which is what BgraFrameBuffer describes.
            var header = new BitmapInfoHeader
            {
                Size = (uint)Marshal.SizeOf<BitmapInfoHeader>(),
                Width = width,
                Height = -height,
                Planes = 1,
                BitCount = 32
            };
            bitmap = CreateDIBSection(screen, ref header, 0, out var bits, nint.Zero, 0);
            if (memory == nint.Zero || bitmap == nint.Zero || bits == nint.Zero)
                throw new InvalidOperationException("GDI capture resources are unavailable.");
            previous = SelectObject(memory, bitmap);
            SetStretchBltMode(memory, Halftone);
            // HALFTONE needs the brush origin reset after the mode is set.
            SetBrushOrgEx(memory, 0, 0, nint.Zero);
            if (!StretchBlt(memory, 0, 0, width, height, screen, left, top, screenWidth, screenHeight, SrcCopy | CaptureBlt))
                throw new InvalidOperationException("Desktop capture failed.");
            GdiFlush();
            var pixels = new byte[checked(width * height * 4)];
            Marshal.Copy(bits, pixels, 0, pixels.Length);
            return new CapturedFrame(sequence, width, height, DateTimeOffset.UtcNow,
                new BgraFrameBuffer(width, height, width * 4, pixels));
        }
        finally
        {
            if (previous != nint.Zero) SelectObject(memory, previous);
            if (bitmap != nint.Zero) DeleteObject(bitmap);
            if (memory != nint.Zero) DeleteDC(memory);
            ReleaseDC(nint.Zero, screen);
        }
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfoHeader
    {
        public uint Size;
        public int Width;
        public int Height;
        public ushort Planes;
        public ushort BitCount;
        public uint Compression;
        public uint SizeImage;
        public int XPelsPerMeter;
        public int YPelsPerMeter;
        public uint ClrUsed;
        public uint ClrImportant;
    }

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    [DllImport("user32.dll")]
    private static extern nint GetDC(nint window);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(nint window, nint dc);

    [DllImport("gdi32.dll")]
    private static extern nint CreateCompatibleDC(nint dc);

    [DllImport("gdi32.dll")]
    private static extern nint CreateDIBSection(nint dc, ref BitmapInfoHeader header, uint usage, out nint bits, nint section, uint offset);

    [DllImport("gdi32.dll")]
    private static extern nint SelectObject(nint dc, nint item);

    [DllImport("gdi32.dll")]
    private static extern int SetStretchBltMode(nint dc, int mode);

    [DllImport("gdi32.dll")]
    private static extern bool SetBrushOrgEx(nint dc, int x, int y, nint previous);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool StretchBlt(nint destination, int x, int y, int width, int height,
        nint source, int sourceX, int sourceY, int sourceWidth, int sourceHeight, uint operation);

    [DllImport("gdi32.dll")]
    private static extern bool GdiFlush();

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint item);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(nint dc);
}
