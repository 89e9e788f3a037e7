/*
 * Masks secrets in text in three passes: prefixed enrollment tokens, values after an authorization
 * key, and string values of JSON keys named token, secret, password or credential.
 */
using System.Text.RegularExpressions;

namespace MiroRix.Core.Security;

public static partial class SecretRedactor
{
    private const string Redacted = "[REDACTED]";

    public static string Redact(string? value)
    {
        // Null becomes an empty string.
        if (string.IsNullOrEmpty(value)) return value ?? string.Empty;
        var redacted = EnrollmentTokenRegex().Replace(value, Redacted);
        // Group 1 keeps the key and any scheme, so only the credential up to whitespace, comma or
        // semicolon is masked.
        redacted = AuthorizationRegex().Replace(redacted, "$1[REDACTED]");
        return JsonSecretRegex().Replace(redacted, "$1[REDACTED]$2");
    }

    [GeneratedRegex("taltavel_enroll_[A-Za-z0-9_-]+", RegexOptions.CultureInvariant)]
    private static partial Regex EnrollmentTokenRegex();

    [GeneratedRegex("(?i)(authorization\\s*[:=]\\s*(?:(?:bearer|basic|digest|negotiate|ntlm)\\s+)?)[^\\s,;]+", RegexOptions.CultureInvariant)]
    private static partial Regex AuthorizationRegex();

    [GeneratedRegex("(?i)(\\\"(?:token|secret|password|credential)\\\"\\s*:\\s*\\\")[^\\\"]+(\\\")", RegexOptions.CultureInvariant)]
    private static partial Regex JsonSecretRegex();
}
