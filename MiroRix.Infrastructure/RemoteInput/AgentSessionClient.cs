using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace MiroRix.Infrastructure.RemoteInput;

public sealed record PendingRemoteSession(
    [property: JsonPropertyName("session_id")] Guid SessionId,
    string Status,
    [property: JsonPropertyName("policy_mode")] string PolicyMode,
    string Operator,
    [property: JsonPropertyName("expires_at")] DateTimeOffset ExpiresAt,
    long Sequence);

public sealed record AgentSessionState(
    [property: JsonPropertyName("session_id")] Guid SessionId,
    string Status,
    bool Authorized,
    [property: JsonPropertyName("lease_seconds")] int LeaseSeconds,
    long Sequence);

public sealed class AgentSessionClient
{
    private readonly HttpClient client;
    public AgentSessionClient(HttpClient client) => this.client = client;

    public async Task<IReadOnlyList<PendingRemoteSession>> PendingAsync(
        string accessToken,
        CancellationToken cancellationToken)
    {
        using var request = Request("api/v1/agent/remote-sessions", accessToken);
        using var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var envelope = await response.Content.ReadFromJsonAsync<PendingEnvelope>(cancellationToken)
            .ConfigureAwait(false) ?? throw new InvalidDataException("Missing pending session response.");
        return envelope.Data.Sessions;
    }

    public async Task<AgentSessionState> StateAsync(
        Guid sessionId,
        string accessToken,
        CancellationToken cancellationToken)
    {
        using var request = Request($"api/v1/agent/remote-sessions/{sessionId}/state", accessToken);
        using var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var envelope = await response.Content.ReadFromJsonAsync<StateEnvelope>(cancellationToken)
            .ConfigureAwait(false) ?? throw new InvalidDataException("Missing session authorization response.");
        if (envelope.Data.SessionId != sessionId ||
            envelope.Data.LeaseSeconds is < 0 or > 5)
            throw new InvalidDataException("Invalid session authorization response.");
        return envelope.Data;
    }

    private static HttpRequestMessage Request(string path, string accessToken) =>
        new(HttpMethod.Get, path)
        {
            Headers = { Authorization = new("Bearer", accessToken) }
        };

    private sealed record PendingEnvelope(PendingData Data);
    private sealed record PendingData(PendingRemoteSession[] Sessions);
    private sealed record StateEnvelope(AgentSessionState Data);
}
