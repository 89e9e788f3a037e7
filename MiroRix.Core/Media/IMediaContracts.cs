namespace MiroRix.Core.Media;

/// <summary>
/// Unknown is the default value, so an uninitialized activity never reads as Static.
/// </summary>
public enum SceneActivity
{
    Unknown,
    Static,
    Moderate,
    High
}

public interface IScreenFrameSource : IAsyncDisposable
{
    IAsyncEnumerable<CapturedFrame> CaptureAsync(StreamProfile profile, CancellationToken cancellationToken);
}

public interface IColorConverter
{
    Nv12Frame Convert(BgraFrameBuffer source);
}

/// <summary>
/// Lets the peer's key frame requests reach encoders that support forcing one.
/// </summary>
public interface IKeyFrameControllableEncoder : IVideoEncoder
{
    void RequestKeyFrame();
}

public interface IVideoEncoder : IAsyncDisposable
{
    ValueTask<EncodedVideoFrame> EncodeAsync(CapturedFrame frame, StreamProfile profile, CancellationToken cancellationToken);
}

public interface IWebRtcVideoPeer : IAsyncDisposable
{
    string ConnectionType { get; }
    ValueTask SendAsync(EncodedVideoFrame frame, CancellationToken cancellationToken);
    ValueTask CloseAsync(CancellationToken cancellationToken);
}

/// <summary>
/// Local descriptions and candidates arrive through events, so handlers should be attached before
/// StartAsync.
/// </summary>
public interface IWebRtcSignalingPeer : IWebRtcVideoPeer
{
    event Action<WebRtcSessionDescription>? LocalDescription;
    event Action<WebRtcIceCandidate>? LocalCandidate;
    event Action? KeyFrameRequested;
    /// <summary>
    /// State values are the strings that PeerRecoveryPolicy.ShouldStop compares against.
    /// </summary>
    string State { get; }
    ValueTask StartAsync(CancellationToken cancellationToken);
    ValueTask SetRemoteDescriptionAsync(WebRtcSessionDescription description, CancellationToken cancellationToken);
    ValueTask AddRemoteCandidateAsync(WebRtcIceCandidate candidate, CancellationToken cancellationToken);
}

public interface IMediaCapabilityProbe
{
    MediaProbeResult Probe();
}
