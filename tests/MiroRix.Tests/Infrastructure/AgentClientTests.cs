using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using MiroRix.Core.Enrollment;
using MiroRix.Infrastructure.Enrollment;
using MiroRix.Infrastructure.RemoteInput;

namespace MiroRix.Tests.Infrastructure;

public sealed class AgentClientTests
{
    /// <summary>
    /// Shared identity; only the hostname and OS version fields are checked in the request body
    /// below.
    /// </summary>
    private static readonly EnrollmentIdentity Identity = new("Lab PC", "lab-01", "windows", "10.0.19045", "x64", "1.0.0");

    [Fact]
    public async Task EnrollmentSendsTheTokenAsBearerAndReturnsTheCredential()
    {
        // Every fake reply wraps its payload in a "data" object, which the clients unwrap.
        var handler = new FakeHandler(HttpStatusCode.OK,
            "{\"data\":{\"device_id\":\"d-1\",\"credential_id\":\"c-1\",\"credential_secret\":\"s-1\"}}");
        var client = new AgentEnrollmentClient(handler.Client);

        var credential = await client.EnrollAsync("taltavel_enroll_abc", Identity);

        Assert.Equal(new AgentCredentialState("d-1", "c-1", "s-1"), credential);
        Assert.Equal("POST https://backend.test/api/v1/agent/enroll", handler.RequestLine);
        Assert.Equal(new AuthenticationHeaderValue("Bearer", "taltavel_enroll_abc"), handler.Authorization);
        // The nonce's value changes per request, so only its GUID form is checked.
        Assert.True(Guid.TryParse(handler.Nonce, out _));
        var body = JsonNode.Parse(handler.Body!)!;
        Assert.Equal("lab-01", (string?)body["hostname"]);
        Assert.Equal("10.0.19045", (string?)body["os_version"]);
        // With no recovery device, recovery_device_id must be absent or JSON null, since the
        // indexer returns null for both.
        Assert.Null(body["recovery_device_id"]);

        // A non-success status such as 409 throws rather than returning a partial credential.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new AgentEnrollmentClient(new FakeHandler(HttpStatusCode.Conflict, "{}").Client).EnrollAsync("t", Identity));
    }

    [Fact]
    public async Task PairingClaimIsNullUntilApprovedAndNeedsACredentialThen()
    {
        var offer = new PairingOffer("p-1", "pairing-secret", "123456", "https://approve", DateTimeOffset.UtcNow);
        // A lower-case status with a null credential gives null. Upper-case APPROVED without a
        // credential is malformed and throws.
        var pending = new FakeHandler(HttpStatusCode.OK, "{\"data\":{\"status\":\"approved\",\"credential\":null}}");
        Assert.Null(await new AgentEnrollmentClient(pending.Client).ClaimPairingAsync(offer));
        Assert.Equal("GET https://backend.test/api/v1/agent/pairings/p-1", pending.RequestLine);
        // The claim is authorised by the pairing secret as the bearer parameter, not by an access
        // token.
        Assert.Equal("pairing-secret", pending.Authorization!.Parameter);

        var broken = new FakeHandler(HttpStatusCode.OK, "{\"data\":{\"status\":\"APPROVED\"}}");
        await Assert.ThrowsAsync<InvalidDataException>(() => new AgentEnrollmentClient(broken.Client).ClaimPairingAsync(offer));

        var approved = new FakeHandler(HttpStatusCode.OK,
            "{\"data\":{\"status\":\"APPROVED\",\"credential\":{\"device_id\":\"d\",\"credential_id\":\"c\",\"credential_secret\":\"s\"}}}");
        Assert.Equal(new AgentCredentialState("d", "c", "s"), await new AgentEnrollmentClient(approved.Client).ClaimPairingAsync(offer));
    }

    [Fact]
    public async Task CredentialCallsMapRejectionAndBackoff()
    {
        var state = new AgentCredentialState("d-1", "c-1", "s-1");
        var auth = new FakeHandler(HttpStatusCode.OK,
            "{\"data\":{\"access_token\":\"a\",\"expires_at\":\"2026-01-01T00:05:00Z\",\"device_id\":\"d-1\"}}");
        var grant = await new AgentEnrollmentClient(auth.Client).AuthenticateAsync(state);
        Assert.Equal("a", grant.AccessToken);
        // Authentication sends no Authorization header; the credential secret travels in the JSON
        // body instead.
        Assert.Null(auth.Authorization);
        Assert.Equal("s-1", (string?)JsonNode.Parse(auth.Body!)!["credential_secret"]);

        // 401 and 403 both map to the rejection exception, for authentication and heartbeat alike.
        foreach (var status in new[] { HttpStatusCode.Unauthorized, HttpStatusCode.Forbidden })
        {
            await Assert.ThrowsAsync<AgentCredentialRejectedException>(() =>
                new AgentEnrollmentClient(new FakeHandler(status, "{}").Client).AuthenticateAsync(state));
            await Assert.ThrowsAsync<AgentCredentialRejectedException>(() =>
                new AgentEnrollmentClient(new FakeHandler(status, "{}").Client).HeartbeatAsync("a", 1, "1.0"));
        }

        // A 429 carries the server's Retry-After delay out on the exception, here 7 seconds.
        var limited = new FakeHandler(HttpStatusCode.TooManyRequests, "{}") { RetryAfter = TimeSpan.FromSeconds(7) };
        var retry = await Assert.ThrowsAsync<RetryAfterException>(() => new AgentEnrollmentClient(limited.Client).HeartbeatAsync("a", 1, "1.0"));
        Assert.Equal(TimeSpan.FromSeconds(7), retry.RetryAfter);
        // Other failures such as 502 stay generic, so they do not read as a rejected credential.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new AgentEnrollmentClient(new FakeHandler(HttpStatusCode.BadGateway, "{}").Client).HeartbeatAsync("a", 1, "1.0"));

        var heartbeat = new FakeHandler(HttpStatusCode.OK,
            "{\"data\":{\"next_heartbeat_seconds\":30,\"server_time\":\"2026-01-01T00:00:00Z\",\"version_warning\":{\"code\":\"UPGRADE\"}}}");
        var result = await new AgentEnrollmentClient(heartbeat.Client).HeartbeatAsync("a", 42, "1.0");
        Assert.Equal((30, "UPGRADE"), (result.NextHeartbeatSeconds, result.VersionWarningCode));
        Assert.Equal(42, (long)JsonNode.Parse(heartbeat.Body!)!["sequence"]!);
        // The OS user name leaves the machine only as lower-case hex SHA-256 of its UTF-8 bytes.
        // The test hashes the running user, so it holds on any machine.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.UserName))),
            (string?)JsonNode.Parse(heartbeat.Body!)!["os_user_hash"]);

        var rotate = new FakeHandler(HttpStatusCode.OK, "{\"data\":{\"credential_id\":\"c-2\",\"credential_secret\":\"s-2\"}}");
        // Rotation keeps the device id from the old state and replaces only the credential id and
        // secret.
        Assert.Equal(new AgentCredentialState("d-1", "c-2", "s-2"), await new AgentEnrollmentClient(rotate.Client).RotateAsync(state, "a"));
        Assert.Equal("POST https://backend.test/api/v1/agent/credentials/rotate", rotate.RequestLine);
    }

    [Fact]
    public async Task SessionClientReadsPendingSessionsAndChecksTheLease()
    {
        var id = Guid.NewGuid();
        var pending = new FakeHandler(HttpStatusCode.OK,
            $"{{\"data\":{{\"sessions\":[{{\"session_id\":\"{id}\",\"status\":\"PENDING\",\"policy_mode\":\"ATTENDED\",\"operator\":\"Sari\",\"expires_at\":\"2026-01-01T00:01:00Z\",\"sequence\":3}}]}}}}");
        var sessions = await new AgentSessionClient(pending.Client).PendingAsync("a", CancellationToken.None);
        Assert.Equal(new PendingRemoteSession(id, "PENDING", "ATTENDED", "Sari", DateTimeOffset.Parse("2026-01-01T00:01:00Z"), 3), Assert.Single(sessions));
        Assert.Equal("GET https://backend.test/api/v1/agent/remote-sessions", pending.RequestLine);
        Assert.Equal("a", pending.Authorization!.Parameter);

        // Builds a state reply for a given session id and lease length.
        string State(Guid session, int lease) =>
            $"{{\"data\":{{\"session_id\":\"{session}\",\"status\":\"ACTIVE\",\"authorized\":true,\"lease_seconds\":{lease},\"sequence\":4}}}}";
        var state = new FakeHandler(HttpStatusCode.OK, State(id, 5));
        Assert.Equal(5, (await new AgentSessionClient(state.Client).StateAsync(id, "a", CancellationToken.None)).LeaseSeconds);
        Assert.Equal($"GET https://backend.test/api/v1/agent/remote-sessions/{id}/state", state.RequestLine);
        // A reply naming a different session is refused even with a valid lease.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            new AgentSessionClient(new FakeHandler(HttpStatusCode.OK, State(Guid.NewGuid(), 5)).Client).StateAsync(id, "a", CancellationToken.None));
        // The lease has an upper bound: 5 seconds is accepted, 6 is refused.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            new AgentSessionClient(new FakeHandler(HttpStatusCode.OK, State(id, 6)).Client).StateAsync(id, "a", CancellationToken.None));
        // Unlike the enrollment client, the session client lets a 403 surface as
        // HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() =>
            new AgentSessionClient(new FakeHandler(HttpStatusCode.Forbidden, "{}").Client).PendingAsync("a", CancellationToken.None));
    }

    /// <summary>
    /// Records only the last request, so each fake is meant for one call.
    /// </summary>
    private sealed class FakeHandler(HttpStatusCode status, string json) : HttpMessageHandler
    {
        /// <summary>
        /// Each read creates a new HttpClient over the same handler. The trailing slash keeps
        /// relative request paths under the root.
        /// </summary>
        public HttpClient Client => new(this) { BaseAddress = new Uri("https://backend.test/") };
        public TimeSpan? RetryAfter { get; init; }
        public string? RequestLine { get; private set; }
        public AuthenticationHeaderValue? Authorization { get; private set; }
        public string? Nonce { get; private set; }
        public string? Body { get; private set; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            RequestLine = $"{request.Method} {request.RequestUri}";
            Authorization = request.Headers.Authorization;
            // Single() makes a repeated nonce header fail the test.
            Nonce = request.Headers.TryGetValues("X-Agent-Nonce", out var values) ? values.Single() : null;
            // GET requests have no content, so Body stays null for them.
            Body = request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken);
            var response = new HttpResponseMessage(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
            if (RetryAfter is { } delay) response.Headers.RetryAfter = new RetryConditionHeaderValue(delay);
            return response;
        }
    }
}
