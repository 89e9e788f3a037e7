using MiroRix.Core.Media;
using Windows.Graphics.Capture;

namespace MiroRix.Infrastructure.Media;

/// <summary>
/// Decides whether this machine can run the Windows capture and Media Foundation pipeline; the
/// decision names the first thing that is missing.
/// </summary>
public sealed class WindowsMediaCapabilityProbe : IMediaCapabilityProbe
{
    public MediaProbeResult Probe()
    {
        var isWindows = OperatingSystem.IsWindows();
        // Windows.Graphics.Capture needs Windows 10 1903 (build 18362) or later.
        var capture = isWindows && OperatingSystem.IsWindowsVersionAtLeast(10, 0, 18362) && CaptureSupported();
        var encoder = DiscoverEncoder();
        // Only a platform or startup failure means Media Foundation itself is missing.
        var mediaFoundation = isWindows && !encoder.Code.StartsWith("MEDIA_FOUNDATION_", StringComparison.Ordinal);
        var decision = !isWindows ? "NOT_WINDOWS"
            : !capture ? "WINDOWS_CAPTURE_UNAVAILABLE"
            : !mediaFoundation ? "MEDIA_FOUNDATION_UNAVAILABLE"
            : !encoder.Ready ? "H264_ENCODER_UNAVAILABLE"
            : "WINDOWS_CAPTURE_MEDIA_FOUNDATION_CANDIDATE";
        return new MediaProbeResult(isWindows, capture, mediaFoundation, encoder.Ready, decision);
    }

    private static bool CaptureSupported()
    {
        try
        {
            return GraphicsCaptureSession.IsSupported();
        }
        catch (Exception)
        {
            // WinRT activation fails on systems without the capture runtime.
            return false;
        }
    }

    private static H264EncoderDiscoveryResult DiscoverEncoder()
    {
        try
        {
            return MediaFoundationH264EncoderDiscovery.Probe();
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
            return new H264EncoderDiscoveryResult(false, 0, "MEDIA_FOUNDATION_NOT_INSTALLED");
        }
    }
}
