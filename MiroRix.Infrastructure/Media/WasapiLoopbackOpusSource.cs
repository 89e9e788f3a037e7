/*
 * Captures system audio output through WASAPI loopback as 48 kHz stereo float PCM and turns it
 * into a stream of Opus packets. CaptureAsync builds the recorder and the encoder, then gathers
 * incoming bytes into a fixed frame buffer. Each time that buffer fills, it yields one encoded
 * frame. DisposeAsync disposes the active recorder, and only one capture may run per instance.
 */
using Concentus;
using Concentus.Enums;
using NAudio.Wave;

namespace MiroRix.Infrastructure.Media;

public sealed record EncodedAudioFrame(ReadOnlyMemory<byte> Payload, int Samples);

public sealed class WasapiLoopbackOpusSource : IAsyncDisposable
{
    public const int SampleRate = 48000;
    public const int Channels = 2;
    public const int FrameSamplesPerChannel = 960;
    private const int BytesPerSample = sizeof(float);
    private WasapiRecorder? _capture;
    private bool _disposed;

    public async IAsyncEnumerable<EncodedAudioFrame> CaptureAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_capture is not null) throw new InvalidOperationException("Audio capture is already active.");
        var format = WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, Channels);
        var capture = _capture = new WasapiRecorderBuilder().WithSharedMode().WithLoopbackCapture()
            .WithFormat(format).WithBufferLength(20).Build();
        var encoder = OpusCodecFactory.CreateEncoder(SampleRate, Channels, OpusApplication.OPUS_APPLICATION_AUDIO);
        encoder.Bitrate = 96_000;
        encoder.UseVBR = true;
        encoder.Complexity = 5;
        // 960 samples × 2 channels × 4 bytes gives 7680 bytes per Opus frame, which is 20 ms at 48
        // kHz.
        const int pcmBytes = FrameSamplesPerChannel * Channels * BytesPerSample;
        var pcm = new byte[pcmBytes];
        var filled = 0;
        var samples = new float[FrameSamplesPerChannel * Channels];
        // 1275 bytes is the largest packet Opus allows for a single frame.
        var opus = new byte[1275];
        await using var stream = capture.CaptureAsync(cancellationToken).GetAsyncEnumerator(default);
        while (await stream.MoveNextAsync())
        {
            var buffer = stream.Current;
            var source = buffer.Data.ToArray();
            for (var offset = 0; offset < source.Length; )
            {
                // Incoming buffers need not line up with frame boundaries, so leftover bytes stay
                // in pcm for the next buffer. For example, a 10000-byte buffer into an empty pcm
                // completes one frame and leaves 2320 bytes.
                var copied = Math.Min(pcmBytes - filled, source.Length - offset);
                Buffer.BlockCopy(source, offset, pcm, filled, copied);
                offset += copied; filled += copied;
                if (filled < pcmBytes) continue;
                Buffer.BlockCopy(pcm, 0, samples, 0, pcmBytes);
                var length = encoder.Encode(samples, FrameSamplesPerChannel, opus, opus.Length);
                filled = 0;
                // The packet is copied because opus is reused for the next frame.
                if (length > 0) yield return new(opus.AsMemory(0, length).ToArray(), FrameSamplesPerChannel);
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        if (_capture is not null) { await _capture.DisposeAsync(); _capture = null; }
    }
}
