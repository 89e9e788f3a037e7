/*
 * Obtains and uses agent credentials against a server over HTTP. Credentials come either from
 * token-based enrollment or from a pairing that is created and then polled until approved. The
 * credentials are then exchanged for an access token, which authorizes rotation, revocation and
 * heartbeats. All requests use relative paths on the single injected HttpClient, so that client
 * needs a BaseAddress. Each response is read from a JSON "data" envelope into private records and
 * copied into public result types.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using MiroRix.Core.Enrollment;

namespace MiroRix.Infrastructure.Enrollment;

public sealed class AgentEnrollmentClient
{
    /// <summary>
    /// Web defaults make property matching case-insensitive, but every record property sets its
    /// snake_case wire name explicitly anyway.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Injected and never disposed here, so the caller owns its lifetime, base address and
    /// timeouts.
    /// </summary>
    private readonly HttpClient _httpClient;

    public AgentEnrollmentClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    /// <summary>
    /// Sends the one-time enrollment token as a bearer header, with the identity fields, including
    /// the recovery device id, as a snake_case JSON body. It returns device id, credential id and
    /// secret together as the agent's persistent credential state.
    /// </summary>
    public async Task<AgentCredentialState> EnrollAsync(string enrollmentToken, EnrollmentIdentity identity, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/v1/agent/enroll")
        {
        Content = JsonContent.Create(new
            {
                name = identity.Name,
                hostname = identity.Hostname,
                os_family = identity.OsFamily,
                os_version = identity.OsVersion,
                architecture = identity.Architecture,
                agent_version = identity.AgentVersion,
                recovery_device_id = identity.RecoveryDeviceId
            })
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", enrollmentToken);
        // Each call creates a new random GUID, so repeating the call sends a different nonce
        // rather than resending the old one.
        request.Headers.Add("X-Agent-Nonce", Guid.NewGuid().ToString());
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"Enrollment failed with HTTP {(int)response.StatusCode}.");
        // A body consisting of JSON null deserializes to null and is turned into
        // InvalidDataException here.
        var envelope = await response.Content.ReadFromJsonAsync<EnrollmentEnvelope>(JsonOptions, cancellationToken).ConfigureAwait(false) ?? throw new InvalidDataException("Enrollment response is empty.");
        return new AgentCredentialState(envelope.Data.DeviceId, envelope.Data.CredentialId, envelope.Data.CredentialSecret);
    }

    /// <summary>
    /// Starts the pairing path without any authorization header and sends the same identity fields
    /// as enrollment, minus recovery_device_id. The returned pairing secret is what
    /// ClaimPairingAsync later presents as its bearer token, while the PIN, approval URL and expiry
    /// are for showing to whoever approves.
    /// </summary>
    public async Task<PairingOffer> CreatePairingAsync(EnrollmentIdentity identity, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync(
            "api/v1/agent/pairings",
            new
            {
                name = identity.Name,
                hostname = identity.Hostname,
                os_family = identity.OsFamily,
                os_version = identity.OsVersion,
                architecture = identity.Architecture,
                agent_version = identity.AgentVersion
            },
            cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"Pairing creation failed with HTTP {(int)response.StatusCode}.");
        var envelope = await response.Content.ReadFromJsonAsync<PairingEnvelope>(JsonOptions, cancellationToken).ConfigureAwait(false) ?? throw new InvalidDataException("Pairing response is empty.");
        return new PairingOffer(envelope.Data.PairingId, envelope.Data.PairingSecret, envelope.Data.Pin, envelope.Data.ApprovalUrl, envelope.Data.ExpiresAt);
    }

    /// <summary>
    /// Polls one pairing by id and returns null while the status is anything other than exactly
    /// "APPROVED". The check is ordinal and case-sensitive, so "approved" also yields null. A
    /// non-success HTTP status throws instead, so only a successful response can report a pending
    /// state.
    /// </summary>
    public async Task<AgentCredentialState?> ClaimPairingAsync(PairingOffer offer, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"api/v1/agent/pairings/{offer.PairingId}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", offer.PairingSecret);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"Pairing claim failed with HTTP {(int)response.StatusCode}.");
        var envelope = await response.Content.ReadFromJsonAsync<PairingClaimEnvelope>(JsonOptions, cancellationToken).ConfigureAwait(false) ?? throw new InvalidDataException("Pairing claim response is empty.");
        if (!string.Equals(envelope.Data.Status, "APPROVED", StringComparison.Ordinal)) return null;
        // Once approved, a missing credential is treated as a malformed response rather than as
        // "still pending".
        var credential = envelope.Data.Credential ?? throw new InvalidDataException("Approved pairing has no credential.");
        return new AgentCredentialState(credential.DeviceId, credential.CredentialId, credential.CredentialSecret);
    }

    /// <summary>
    /// Exchanges the stored credential id and secret, sent in the JSON body rather than a header,
    /// for a short-lived access token. The returned token and its expiry are what the rotate,
    /// revoke and heartbeat calls take.
    /// </summary>
    public async Task<AgentAccessGrant> AuthenticateAsync(AgentCredentialState state, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/v1/agent/auth/token")
        {
            Content = JsonContent.Create(new { credential_id = state.CredentialId, credential_secret = state.CredentialSecret })
        };
        request.Headers.Add("X-Agent-Nonce", Guid.NewGuid().ToString());
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // Checked before the generic status test so that 401 and 403 surface as a dedicated
        // exception, letting callers tell rejected credentials apart from other failures.
        if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
            throw new AgentCredentialRejectedException();
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"Agent authentication failed with HTTP {(int)response.StatusCode}.");
        var envelope = await response.Content.ReadFromJsonAsync<AuthenticationEnvelope>(JsonOptions, cancellationToken).ConfigureAwait(false) ?? throw new InvalidDataException("Authentication response is empty.");
        return new AgentAccessGrant(envelope.Data.AccessToken, envelope.Data.ExpiresAt, envelope.Data.DeviceId);
    }

    /// <summary>
    /// Posts with no body, authorized by the access token. It returns a copy of the current state
    /// with only the credential id and secret replaced, keeping DeviceId. The passed-in record is
    /// left as it was, so the caller must store the result.
    /// </summary>
    public async Task<AgentCredentialState> RotateAsync(AgentCredentialState current, string accessToken, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/v1/agent/credentials/rotate");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        request.Headers.Add("X-Agent-Nonce", Guid.NewGuid().ToString());
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"Credential rotation failed with HTTP {(int)response.StatusCode}.");
        var envelope = await response.Content.ReadFromJsonAsync<RotationEnvelope>(JsonOptions, cancellationToken).ConfigureAwait(false) ?? throw new InvalidDataException("Credential rotation response is empty.");
        return current with { CredentialId = envelope.Data.CredentialId, CredentialSecret = envelope.Data.CredentialSecret };
    }

    /// <summary>
    /// Only the status code is checked; any response body is ignored, and unlike rotation, no nonce
    /// header is sent.
    /// </summary>
    public async Task RevokeAsync(string accessToken, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/v1/agent/credentials/revoke");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"Credential revocation failed with HTTP {(int)response.StatusCode}.");
    }

    /// <summary>
    /// The sequence is passed through as supplied by the caller. The user name is sent only as a
    /// lowercase hex SHA-256 of its UTF-8 bytes, which is 64 characters. Uptime is milliseconds
    /// since system start divided by 1000 with truncation, so 3,723,999 ms becomes 3723.
    /// </summary>
    public async Task<HeartbeatResult> HeartbeatAsync(string accessToken, long sequence, string agentVersion, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/v1/agent/heartbeat")
        {
            Content = JsonContent.Create(new
            {
                sequence,
                observed_at = DateTimeOffset.UtcNow,
                agent_version = agentVersion,
                os_user_hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.UserName))),
                uptime_seconds = Environment.TickCount64 / 1000
            })
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // A Retry-After header in date form or a missing header leaves Delta null, so the wait
        // falls back to 30 seconds. This status is tested before the auth and generic checks.
        if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
            throw new RetryAfterException(response.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(30));
        if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
            throw new AgentCredentialRejectedException();
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"Heartbeat failed with HTTP {(int)response.StatusCode}.");
        var envelope = await response.Content.ReadFromJsonAsync<HeartbeatEnvelope>(JsonOptions, cancellationToken).ConfigureAwait(false) ?? throw new InvalidDataException("Heartbeat response is empty.");
        // The version warning is optional, so its code is null when the server sends none.
        return new HeartbeatResult(envelope.Data.NextHeartbeatSeconds, envelope.Data.ServerTime, envelope.Data.VersionWarning?.Code);
    }

    /// <summary>
    /// Each response shape pairs an envelope holding the "data" object with a data record named by
    /// explicit JSON attributes. Fields not declared here are ignored on read.
    /// </summary>
    private sealed record PairingEnvelope([property: JsonPropertyName("data")] PairingData Data);

    private sealed record PairingData(
        [property: JsonPropertyName("pairing_id")] string PairingId,
        [property: JsonPropertyName("pairing_secret")] string PairingSecret,
        [property: JsonPropertyName("pin")] string Pin,
        [property: JsonPropertyName("approval_url")] string ApprovalUrl,
        [property: JsonPropertyName("expires_at")] DateTimeOffset ExpiresAt);

    private sealed record PairingClaimEnvelope([property: JsonPropertyName("data")] PairingClaimData Data);

    /// <summary>
    /// Credential is nullable because a pending pairing carries no credential, while Status decides
    /// whether it is read.
    /// </summary>
    private sealed record PairingClaimData(
        [property: JsonPropertyName("status")] string Status,
        [property: JsonPropertyName("credential")] PairingCredential? Credential);

    private sealed record PairingCredential(
        [property: JsonPropertyName("device_id")] string DeviceId,
        [property: JsonPropertyName("credential_id")] string CredentialId,
        [property: JsonPropertyName("credential_secret")] string CredentialSecret);

    private sealed record EnrollmentEnvelope([property: JsonPropertyName("data")] EnrollmentData Data);

    private sealed record EnrollmentData(
        [property: JsonPropertyName("device_id")] string DeviceId,
        [property: JsonPropertyName("credential_id")] string CredentialId,
        [property: JsonPropertyName("credential_secret")] string CredentialSecret);

    private sealed record AuthenticationEnvelope([property: JsonPropertyName("data")] AuthenticationData Data);

    private sealed record AuthenticationData(
        [property: JsonPropertyName("access_token")] string AccessToken,
        [property: JsonPropertyName("expires_at")] DateTimeOffset ExpiresAt,
        [property: JsonPropertyName("device_id")] string DeviceId);

    private sealed record RotationEnvelope([property: JsonPropertyName("data")] RotationData Data);

    private sealed record RotationData(
        [property: JsonPropertyName("credential_id")] string CredentialId,
        [property: JsonPropertyName("credential_secret")] string CredentialSecret);

    private sealed record HeartbeatEnvelope([property: JsonPropertyName("data")] HeartbeatData Data);

    /// <summary>
    /// The next interval is handed back unvalidated, so zero or negative values reach the caller as
    /// sent.
    /// </summary>
    private sealed record HeartbeatData(
        [property: JsonPropertyName("next_heartbeat_seconds")] int NextHeartbeatSeconds,
        [property: JsonPropertyName("server_time")] DateTimeOffset ServerTime,
        [property: JsonPropertyName("version_warning")] VersionWarning? VersionWarning);

    /// <summary>
    /// Only the warning code is mapped, so any other warning fields are dropped.
    /// </summary>
    private sealed record VersionWarning([property: JsonPropertyName("code")] string Code);
}
