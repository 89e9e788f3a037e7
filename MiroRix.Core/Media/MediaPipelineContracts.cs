/*
 * Immutable records for a WebRTC session description and an ICE candidate.
 */
namespace MiroRix.Core.Media;
public sealed record WebRtcSessionDescription(string Sdp, string Type);
public sealed record WebRtcIceCandidate(string Candidate, string Mid);
