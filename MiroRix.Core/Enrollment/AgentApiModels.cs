namespace MiroRix.Core.Enrollment;

public sealed record PairingOffer(
    string PairingId,
    string PairingSecret,
    string Pin,
    string ApprovalUrl,
    DateTimeOffset ExpiresAt);

public sealed record PairingDisplayState(
    string Pin,
    string ApprovalUrl,
    DateTimeOffset ExpiresAt);

public sealed record AgentAccessGrant(
    string AccessToken,
    DateTimeOffset ExpiresAt,
    string? DeviceId);

public sealed record HeartbeatResult(
    int NextHeartbeatSeconds,
    DateTimeOffset ServerTime,
    string? VersionWarningCode);

/// <summary>
/// Signals that the stored device credential is no longer accepted, as distinct from transient
/// failures.
/// </summary>
public sealed class AgentCredentialRejectedException : Exception
{
    public AgentCredentialRejectedException() : base("Stored device credential was rejected.") { }
}

/// <summary>
/// Carries the server-requested wait so callers can honor it instead of their own backoff.
/// </summary>
public sealed class RetryAfterException(TimeSpan retryAfter) : Exception("Server requested heartbeat backoff.")
{
    public TimeSpan RetryAfter { get; } = retryAfter;
}
