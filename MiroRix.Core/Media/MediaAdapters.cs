/*
 * Immutable records hold a captured frame, its encoded form and a telemetry snapshot; both frame
 * records carry Sequence and CapturedAt.
 */
namespace MiroRix.Core.Media;

public sealed record CapturedFrame(
    long Sequence,
    int Width,
    int Height,
    DateTimeOffset CapturedAt,
    object NativeSurface);

public sealed record EncodedVideoFrame(
    long Sequence,
    bool KeyFrame,
    ReadOnlyMemory<byte> Payload,
    DateTimeOffset CapturedAt);

/// <summary>
/// Both latency fields are nullable, so a snapshot may lack them.
/// </summary>
public sealed record MediaTelemetry(
    string State,
    string Codec,
    string ConnectionType,
    StreamProfile Profile,
    long FramesSent,
    long BytesSent,
    int? RoundTripMilliseconds,
    int? EncodeLatencyMilliseconds);
