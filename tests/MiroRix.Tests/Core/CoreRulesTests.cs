using MiroRix.Core.Configuration;
using MiroRix.Core.Connectivity;
using MiroRix.Core.Ipc;
using MiroRix.Core.RemoteSessions;
using MiroRix.Core.Security;

namespace MiroRix.Tests.Core;

public sealed class CoreRulesTests
{
    [Fact]
    public void AgentOptionsAcceptHttpsAndCollectEveryProblem()
    {
        // An HTTPS URL is valid alone, while plain HTTP to localhost needs AllowInsecureLocalhost.
        Assert.Empty(new AgentOptions { ServerUrl = "https://agent.example" }.Validate());
        Assert.Empty(new AgentOptions { ServerUrl = "http://localhost:5000", AllowInsecureLocalhost = true }.Validate());

        // Validate collects every problem rather than stopping at the first. Here there are four:
        // an HTTP host that is not localhost (the flag does not cover it), a zero initial delay, a
        // 901-second maximum and a 4-second clock skew.
        var errors = new AgentOptions
        {
            ServerUrl = "http://agent.example",
            AllowInsecureLocalhost = true,
            ReconnectInitialSeconds = 0,
            ReconnectMaximumSeconds = 901,
            IpcClockSkewSeconds = 4
        }.Validate();
        Assert.Equal(4, errors.Count);
        Assert.Contains(errors, error => error.Contains("HTTPS", StringComparison.Ordinal));
        // Without the flag, plain HTTP to localhost produces exactly one error.
        Assert.Single(new AgentOptions { ServerUrl = "http://localhost" }.Validate());
        Assert.Single(new AgentOptions { ServerUrl = "not a url" }.Validate());
    }

    [Fact]
    public void ReconnectBackoffDoublesWithinJitterAndCaps()
    {
        var policy = new ReconnectBackoffPolicy(TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(120));
        // The delay is initial × 2^attempt × (0.5 + jitter / 2). Attempt 0 gives 2 s at jitter 1
        // and 1 s at jitter 0.
        Assert.Equal(TimeSpan.FromSeconds(2), policy.DelayForAttempt(0, 1));
        Assert.Equal(TimeSpan.FromSeconds(1), policy.DelayForAttempt(0, 0));
        // 2 × 2³ = 16 s, and jitter 0.5 scales it by 0.75, giving 12 s.
        Assert.Equal(TimeSpan.FromSeconds(12), policy.DelayForAttempt(3, 0.5));
        // A huge attempt number clamps to the 120 s maximum instead of overflowing.
        Assert.Equal(TimeSpan.FromSeconds(120), policy.DelayForAttempt(int.MaxValue, 1));
        var random = policy.DelayForAttempt(1);
        // With random jitter, attempt 1 (4 s before jitter) lands between 2 s and 4 s.
        Assert.InRange(random, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(4));

        // A negative attempt or a jitter outside 0..1 is refused.
        Assert.Throws<ArgumentOutOfRangeException>(() => policy.DelayForAttempt(-1));
        Assert.Throws<ArgumentOutOfRangeException>(() => policy.DelayForAttempt(0, 1.5));
        // An initial delay above the maximum is only reported when a delay is asked for, not at
        // construction.
        Assert.Throws<InvalidOperationException>(() =>
            new ReconnectBackoffPolicy(TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(1)).DelayForAttempt(0));
    }

    [Fact]
    public void IceRestartBeginsOncePerRealId()
    {
        var coordinator = new IceRestartCoordinator();
        var id = Guid.NewGuid();
        // The empty GUID never starts a restart, and each real id starts one only once.
        Assert.False(coordinator.TryBegin(Guid.Empty));
        Assert.True(coordinator.TryBegin(id));
        Assert.False(coordinator.TryBegin(id));
        Assert.True(coordinator.TryBegin(Guid.NewGuid()));
    }

    /// <summary>
    /// CONNECTED never stops, whatever the time. CLOSED stops at once, and a time equal to the
    /// grace period already counts as past it.
    /// </summary>
    [Theory]
    [InlineData("CONNECTED", 60, 10, false)]
    [InlineData("CLOSED", 0, 10, true)]
    [InlineData("FAILED", 5, 10, false)]
    [InlineData("DISCONNECTED", 10, 10, true)]
    [InlineData("FAILED", 0, 0, true)]
    public void PeerRecoveryStopsOnlyAfterGrace(string state, int disconnectedSeconds, int graceSeconds, bool expected) =>
        Assert.Equal(expected, PeerRecoveryPolicy.ShouldStop(state, TimeSpan.FromSeconds(disconnectedSeconds), TimeSpan.FromSeconds(graceSeconds)));

    [Fact]
    public void IpcAuthenticatorVerifiesOnceAndRejectsTamperingSkewAndUnlistedTypes()
    {
        var clock = new ManualClock(DateTimeOffset.Parse("2026-01-01T00:00:00Z"));
        var key = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 };
        var signer = new IpcAuthenticator(key, clock);
        var skew = TimeSpan.FromSeconds(30);

        // Changing the payload, the key or the type all break the signature.
        var envelope = signer.Sign("helper.status", "c-1", "{\"ok\":true}");
        Assert.False(new IpcAuthenticator(key, clock).Verify(envelope with { Payload = "{\"ok\":false}" }, skew));
        Assert.False(new IpcAuthenticator(new byte[] { 9 }, clock).Verify(envelope, skew));
        Assert.False(new IpcAuthenticator(key, clock).Verify(envelope with { Type = "helper.exec" }, skew));

        // A verifier remembers envelopes it accepted, so replaying one fails. The checks above
        // each use their own instance so that memory does not leak between them.
        var verifier = new IpcAuthenticator(key, clock);
        Assert.True(verifier.Verify(envelope, skew));
        Assert.False(verifier.Verify(envelope, skew));

        var late = signer.Sign("helper.hello", "c-2", "{}");
        // 31 s is one second beyond the 30 s allowed skew.
        clock.Now += TimeSpan.FromSeconds(31);
        Assert.False(new IpcAuthenticator(key, clock).Verify(late, skew));
        // Sign refuses a type outside its list, just as Verify does.
        Assert.Throws<ArgumentException>(() => signer.Sign("helper.exec", "c-3", "{}"));
    }

    [Fact]
    public void MockRemoteSessionWalksItsStatesAndRefusesTheRest()
    {
        var now = DateTimeOffset.UtcNow;
        var session = new MockRemoteSession(Guid.NewGuid().ToString(), now.AddMinutes(5));
        Assert.Equal("Permintaan remote menunggu persetujuan pengguna.", session.IndicatorText);
        session.Apply("accept", 1, now);
        Assert.Equal(MockRemoteSessionState.Connecting, session.State);
        // Reusing sequence 1 is refused before the transition is even considered.
        Assert.Equal("STALE_AGENT_SEQUENCE", Assert.Throws<InvalidOperationException>(() => session.Apply("connected", 1, now)).Message);
        Assert.Equal("INVALID_SESSION_TRANSITION", Assert.Throws<InvalidOperationException>(() => session.Apply("reject", 2, now)).Message);
        session.Apply("connected", 3, now);
        Assert.Equal(MockRemoteSessionState.Connected, session.State);
        session.Apply("disconnect", 4, now);
        Assert.True(session.IsTerminal);
        // Once terminal, later events are ignored without throwing and the state stays put.
        session.Apply("accept", 5, now);
        Assert.Equal(MockRemoteSessionState.Disconnected, session.State);

        // An expiry equal to creation time means an event one second later moves the session to
        // Failed instead of applying.
        var expired = new MockRemoteSession(Guid.NewGuid().ToString(), now);
        expired.Apply("accept", 1, now.AddSeconds(1));
        Assert.Equal(MockRemoteSessionState.Failed, expired.State);
        // The session id must parse as a UUID.
        Assert.Throws<ArgumentException>(() => new MockRemoteSession("not-a-uuid", now));
    }

    [Fact]
    public void AuthorizationLeaseSubtractsRoundTripWithinFiveSeconds()
    {
        // The lease is the granted seconds minus the round trip, e.g. 5 − 1 = 4 s. It floors at
        // zero.
        Assert.Equal(TimeSpan.FromSeconds(4), AuthorizationLease.Remaining(5, TimeSpan.FromSeconds(1)));
        Assert.Equal(TimeSpan.Zero, AuthorizationLease.Remaining(2, TimeSpan.FromSeconds(3)));
        // A lease longer than five seconds and a negative round trip both give zero.
        Assert.Equal(TimeSpan.Zero, AuthorizationLease.Remaining(6, TimeSpan.Zero));
        Assert.Equal(TimeSpan.Zero, AuthorizationLease.Remaining(5, TimeSpan.FromSeconds(-1)));
    }

    [Fact]
    public void SecretRedactorHidesTokensHeadersAndJsonSecrets()
    {
        // An enrollment-style token, the Bearer value up to the comma and the JSON "secret" value
        // are hidden. Other JSON fields stay as they are.
        var text = SecretRedactor.Redact(
            "token taltavel_enroll_Ab-9_x Authorization: Bearer abc.def, {\"secret\":\"s3\",\"name\":\"pc\"}");
        Assert.Equal("token [REDACTED] Authorization: Bearer [REDACTED], {\"secret\":\"[REDACTED]\",\"name\":\"pc\"}", text);
        Assert.Equal("Authorization: Basic [REDACTED]", SecretRedactor.Redact("Authorization: Basic dXNlcjpwYXNz"));
        // A null input yields an empty string rather than throwing.
        Assert.Equal(string.Empty, SecretRedactor.Redact(null));
    }
}

/// <summary>
/// Time only moves when a test sets Now, which keeps skew and expiry checks deterministic.
/// </summary>
internal sealed class ManualClock(DateTimeOffset now) : TimeProvider
{
    public DateTimeOffset Now { get; set; } = now;
    public override DateTimeOffset GetUtcNow() => Now;
}
