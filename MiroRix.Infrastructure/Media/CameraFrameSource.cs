using System.Runtime.CompilerServices;
using System.Threading.Channels;
using MiroRix.Core.Media;
using Windows.Devices.Enumeration;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using CapturedFrame = MiroRix.Core.Media.CapturedFrame;

namespace MiroRix.Infrastructure.Media;

/// <summary>
/// Captures a camera through Windows.Media.Capture. Frames stay in GPU memory as Direct3D
/// surfaces; the encoder reads them through its native module.
/// </summary>
public sealed class CameraFrameSource : IScreenFrameSource
{
    private readonly string? _deviceId;
    private MediaCapture? _capture;
    private MediaFrameReader? _reader;

    /// <param name="deviceId">The camera to open; null takes the first video capture device.</param>
    public CameraFrameSource(string? deviceId = null) => _deviceId = deviceId;

    public async IAsyncEnumerable<CapturedFrame> CaptureAsync(
        StreamProfile profile,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        if (_capture is not null) throw new InvalidOperationException("Camera capture is already active.");
        // Only the latest frame is kept; a frame that is pushed out releases its surface.
        var frames = Channel.CreateBounded<MediaFrameReference>(
            new BoundedChannelOptions(1) { FullMode = BoundedChannelFullMode.DropOldest }, dropped => dropped.Dispose());
        try
        {
            await StartAsync(profile, frames.Writer, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException and not InvalidOperationException)
        {
            // Without the Windows camera stack (or its permission) WinRT fails with COM errors
            // that name no cause; the caller gets one clear failure instead.
            throw new InvalidOperationException("The camera could not be opened.", exception);
        }

        var sequence = 0L;
        await foreach (var reference in frames.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
        {
            var surface = reference.VideoMediaFrame?.Direct3DSurface;
            if (surface is null)
            {
                reference.Dispose();
                continue;
            }
            var description = surface.Description;
            yield return new CapturedFrame(++sequence, description.Width, description.Height, DateTimeOffset.UtcNow,
                new WindowsCapturedSurface(surface, reference, reference.SystemRelativeTime ?? TimeSpan.Zero));
        }
    }

    private async Task StartAsync(StreamProfile profile, ChannelWriter<MediaFrameReference> frames, CancellationToken cancellationToken)
    {
        var deviceId = _deviceId;
        if (deviceId is null)
        {
            var devices = await DeviceInformation.FindAllAsync(DeviceClass.VideoCapture).AsTask(cancellationToken).ConfigureAwait(false);
            deviceId = devices.FirstOrDefault()?.Id ?? throw new InvalidOperationException("No camera is available.");
        }

        var capture = _capture = new MediaCapture();
        await capture.InitializeAsync(new MediaCaptureInitializationSettings
        {
            VideoDeviceId = deviceId,
            StreamingCaptureMode = StreamingCaptureMode.Video,
            SharingMode = MediaCaptureSharingMode.ExclusiveControl,
            MemoryPreference = MediaCaptureMemoryPreference.Auto
        }).AsTask(cancellationToken).ConfigureAwait(false);
        var source = capture.FrameSources.Values.FirstOrDefault(item => item.Info.SourceKind == MediaFrameSourceKind.Color)
            ?? throw new InvalidOperationException("The camera has no colour stream.");
        // The nearest size wins, then the nearest frame rate.
        var format = source.SupportedFormats
            .OrderBy(item => Math.Abs((int)item.VideoFormat.Width - profile.Width) + Math.Abs((int)item.VideoFormat.Height - profile.Height))
            .ThenBy(item => Math.Abs(item.FrameRate.Numerator / (double)Math.Max(1u, item.FrameRate.Denominator) - profile.FramesPerSecond))
            .FirstOrDefault();
        if (format is not null) await source.SetFormatAsync(format).AsTask(cancellationToken).ConfigureAwait(false);

        var reader = _reader = await capture.CreateFrameReaderAsync(source).AsTask(cancellationToken).ConfigureAwait(false);
        reader.AcquisitionMode = MediaFrameReaderAcquisitionMode.Realtime;
        reader.FrameArrived += (sender, _) =>
        {
            var reference = sender.TryAcquireLatestFrame();
            if (reference is not null && !frames.TryWrite(reference)) reference.Dispose();
        };
        var status = await reader.StartAsync().AsTask(cancellationToken).ConfigureAwait(false);
        if (status != MediaFrameReaderStartStatus.Success)
            throw new InvalidOperationException($"Camera reader did not start: {status}.");
    }

    public async ValueTask DisposeAsync()
    {
        if (_reader is not null)
        {
            await _reader.StopAsync().AsTask().ConfigureAwait(false);
            _reader.Dispose();
            _reader = null;
        }
        _capture?.Dispose();
        _capture = null;
    }
}
