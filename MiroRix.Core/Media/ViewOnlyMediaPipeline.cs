namespace MiroRix.Core.Media;

/// <summary>
/// Coordinates frame capture, encoding, application-level peer delivery,
/// adaptive targeting, and deterministic media-resource shutdown.
/// </summary>
public sealed class ViewOnlyMediaPipeline
{
    private readonly IScreenFrameSource _source;
    private readonly IVideoEncoder _encoder;
    private readonly IWebRtcVideoPeer _peer;
    private readonly AdaptiveStreamController _adaptation;
    private readonly Action? _keyFrameHandler;

    public ViewOnlyMediaPipeline(
        IScreenFrameSource source,
        IVideoEncoder encoder,
        IWebRtcVideoPeer peer,
        AdaptiveStreamController adaptation)
    {
        _source = source;
        _encoder = encoder;
        _peer = peer;
        _adaptation = adaptation;
        // The handler is stored so that the exact same delegate instance can be unsubscribed when
        // the run ends.
        if (peer is IWebRtcSignalingPeer signalingPeer && encoder is IKeyFrameControllableEncoder keyFrameEncoder)
        {
            _keyFrameHandler = keyFrameEncoder.RequestKeyFrame;
            signalingPeer.KeyFrameRequested += _keyFrameHandler;
        }
    }

    public async Task<MediaTelemetry> RunAsync(Func<NetworkSample> sample, CancellationToken cancellationToken)
    {
        var frames = 0L;
        var bytes = 0L;
        var lastEncodeLatency = 0;
        try
        {
            // Frames are captured with the settings current when capture starts, while each encode
            // reads the latest adaptation target.
            await foreach (var frame in _source.CaptureAsync(_adaptation.Current, cancellationToken).WithCancellation(cancellationToken))
            {
                try
                {
                    var encodeStarted = DateTimeOffset.UtcNow;
                    var encoded = await _encoder.EncodeAsync(frame, _adaptation.Current, cancellationToken);
                    // This is clamped at zero so that a backward clock step cannot produce a
                    // negative latency.
                    lastEncodeLatency = (int)Math.Max(0, (DateTimeOffset.UtcNow - encodeStarted).TotalMilliseconds);
                    // An empty payload is neither sent nor counted, and it does not feed
                    // adaptation, but its surface is still disposed.
                    if (encoded.Payload.IsEmpty)
                    {
                        continue;
                    }

                    await _peer.SendAsync(encoded, cancellationToken);
                    frames++;
                    bytes += encoded.Payload.Length;
                    // Adaptation only sees samples from frames that were actually sent, carrying
                    // the encode latency that was just measured.
                    _adaptation.Observe(sample() with { EncodeLatencyMilliseconds = lastEncodeLatency });
                }
                finally
                {
                    (frame.NativeSurface as IDisposable)?.Dispose();
                }
            }
        }
        finally
        {
            if (_keyFrameHandler is not null && _peer is IWebRtcSignalingPeer signalingPeer)
            {
                signalingPeer.KeyFrameRequested -= _keyFrameHandler;
            }
            // Close uses CancellationToken.None so that shutdown still runs after the caller's
            // token has been cancelled; a failed close still disposes everything below.
            try { await _peer.CloseAsync(CancellationToken.None); }
            finally
            {
                // Disposal runs in the order peer, encoder, source, which is the reverse of the
                // data flow.
                await _peer.DisposeAsync();
                await _encoder.DisposeAsync();
                await _source.DisposeAsync();
            }
        }

        // The final network sample is taken only after everything is disposed, and it is skipped
        // if the run throws.
        var network = sample();
        return new MediaTelemetry(
            "STOPPED",
            "H264",
            _peer.ConnectionType,
            _adaptation.Current,
            frames,
            bytes,
            network.RoundTripMilliseconds,
            lastEncodeLatency);
    }
}
