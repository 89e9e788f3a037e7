namespace MiroRix.Infrastructure.Media;

public static class NativeIceServerUri
{
    public static string AddCredentials(string url, string username, string credential)
    {
        // Splits at the first colon; -1 (no colon) and 0 (empty scheme) both fail. The scheme
        // keeps its original case in the result.
        var separator = url.IndexOf(':');
        if (separator <= 0) throw new InvalidOperationException("TURN URL must use turn: or turns: URI syntax.");
        var scheme = url[..separator];
        if (!string.Equals(scheme, "turn", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(scheme, "turns", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("TURN URL must use turn: or turns: URI syntax.");
        var endpoint = NormalizeEndpoint(scheme, url[(separator + 1)..].TrimStart('/'));
        // Credentials are embedded before the transport endpoint.
        return $"{scheme}:{Uri.EscapeDataString(username)}:{Uri.EscapeDataString(credential)}@{endpoint}";
    }

    private static string NormalizeEndpoint(string scheme, string endpoint)
    {
        // Matched case-insensitively and only at the very end, so other values such as
        // transport=udp are kept.
        const string tcpFallbackSuffix = "?transport=tcp";
        // Strip only the TCP transport hint from TURNS endpoints.
        return string.Equals(scheme, "turns", StringComparison.OrdinalIgnoreCase) &&
               endpoint.EndsWith(tcpFallbackSuffix, StringComparison.OrdinalIgnoreCase)
            ? endpoint[..^tcpFallbackSuffix.Length]
            : endpoint;
    }
}
