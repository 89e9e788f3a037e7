/*
 * Holds platform, capture and H.264 encoder availability flags and a decision code.
 */
namespace MiroRix.Core.Media;

public sealed record MediaProbeResult(
    bool IsWindows,
    bool CaptureApiCandidateAvailable,
    bool MediaFoundationAvailable,
    bool H264EncoderAvailable,
    string DecisionCode);
