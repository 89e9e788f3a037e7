/*
 * Computes how much of a one-to-five-second authorization grant is left after a round trip, and
 * runs a mock remote session through a state machine driven by named actions with strictly
 * increasing sequence numbers. A session goes Pending, then Connecting, then Connected, and ends
 * in Rejected, Failed or Disconnected, after which actions are ignored.
 */
namespace MiroRix.Core.RemoteSessions;

public static class AuthorizationLease
{
    public static TimeSpan Remaining(int grantedSeconds, TimeSpan roundTrip)
    {
        // Out-of-range grants or a negative round trip yield zero rather than an error.
        if (grantedSeconds is < 1 or > 5 || roundTrip < TimeSpan.Zero)
            return TimeSpan.Zero;

        var remaining = TimeSpan.FromSeconds(grantedSeconds) - roundTrip;
        // Clamped at zero: 3 seconds granted with a 0.4 second round trip gives 2.6 seconds, while
        // 2 seconds with 2.5 gives zero.
        return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
    }
}

public sealed class MockRemoteSession
{
    public MockRemoteSession(string sessionId, DateTimeOffset expiresAt)
    {
        if (!Guid.TryParse(sessionId, out _))
            throw new ArgumentException("Session ID must be a UUID.", nameof(sessionId));
        SessionId = sessionId;
        ExpiresAt = expiresAt;
    }

    public string SessionId { get; }
    public DateTimeOffset ExpiresAt { get; }
    public MockRemoteSessionState State { get; private set; } = MockRemoteSessionState.Pending;
    public long LastSequence { get; private set; }
    public bool IsTerminal => State is MockRemoteSessionState.Rejected or MockRemoteSessionState.Failed or MockRemoteSessionState.Disconnected;

    public string IndicatorText => State switch
    {
        MockRemoteSessionState.Pending => "Permintaan remote menunggu persetujuan pengguna.",
        MockRemoteSessionState.Connecting => "Taltavel sedang menyiapkan koneksi mock. Tidak ada layar atau input yang dibagikan.",
        MockRemoteSessionState.Connected => "Sesi mock aktif. Tidak ada layar atau input yang dibagikan.",
        _ => "Tidak ada sesi remote aktif."
    };

    public void Apply(string action, long sequence, DateTimeOffset now)
    {
        // Terminal sessions ignore every action, even stale or unknown ones.
        if (IsTerminal) return;
        // LastSequence starts at zero, so the first action needs a sequence of at least one.
        if (sequence <= LastSequence) throw new InvalidOperationException("STALE_AGENT_SEQUENCE");

        // Expiry is checked before the action, so even an accept after ExpiresAt fails the session
        // and still consumes its sequence.
        if (State == MockRemoteSessionState.Pending && now > ExpiresAt)
        {
            State = MockRemoteSessionState.Failed;
            LastSequence = sequence;
            return;
        }

        var next = (State, action) switch
        {
            (MockRemoteSessionState.Pending, "accept") => MockRemoteSessionState.Connecting,
            (MockRemoteSessionState.Pending, "reject") => MockRemoteSessionState.Rejected,
            (MockRemoteSessionState.Connecting, "connected") => MockRemoteSessionState.Connected,
            (MockRemoteSessionState.Connecting, "disconnect") => MockRemoteSessionState.Disconnected,
            (MockRemoteSessionState.Connected, "disconnect") => MockRemoteSessionState.Disconnected,
            _ => throw new InvalidOperationException("INVALID_SESSION_TRANSITION")
        };

        // An invalid transition has already thrown, leaving State and LastSequence unchanged.
        State = next;
        LastSequence = sequence;
    }
}
