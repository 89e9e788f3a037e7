/*
 * Holds the agent's settings, with defaults for all but ServerUrl, and checks them in Validate,
 * which gathers every failed rule as a message instead of stopping at the first; an empty list
 * means all rules passed.
 */
namespace MiroRix.Core.Configuration;

public sealed class AgentOptions
{
    public const string SectionName = "Agent";

    public required string ServerUrl { get; init; }
    /// <summary>
    /// Defaults to a machine-wide folder under common application data rather than a per-user one.
    /// </summary>
    public string DataDirectory { get; init; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Taltavel", "Agent");
    public bool AllowInsecureLocalhost { get; init; }
    public int ReconnectInitialSeconds { get; init; } = 2;
    public int ReconnectMaximumSeconds { get; init; } = 120;
    public int IpcClockSkewSeconds { get; init; } = 30;
    public string? BootstrapTokenFile { get; init; }

    public IReadOnlyList<string> Validate()
    {
        var errors = new List<string>();
        if (!Uri.TryCreate(ServerUrl, UriKind.Absolute, out var serverUri))
        {
            errors.Add("Agent:ServerUrl must be an absolute URL.");
        }
        else if (serverUri.Scheme != Uri.UriSchemeHttps &&
                 (!AllowInsecureLocalhost || serverUri.Scheme != Uri.UriSchemeHttp || !serverUri.IsLoopback))
        {
            errors.Add("Agent:ServerUrl must use HTTPS; HTTP is allowed only for explicit localhost development.");
        }

        if (ReconnectInitialSeconds is < 1 or > 60)
        {
            errors.Add("Agent:ReconnectInitialSeconds must be between 1 and 60.");
        }
        // The maximum is compared with the configured initial delay, so an initial delay of 10
        // with a maximum of 5 fails.
        if (ReconnectMaximumSeconds < ReconnectInitialSeconds || ReconnectMaximumSeconds > 900)
        {
            errors.Add("Agent:ReconnectMaximumSeconds must be at least the initial delay and at most 900.");
        }
        if (IpcClockSkewSeconds is < 5 or > 300)
        {
            errors.Add("Agent:IpcClockSkewSeconds must be between 5 and 300.");
        }
        return errors;
    }
}
