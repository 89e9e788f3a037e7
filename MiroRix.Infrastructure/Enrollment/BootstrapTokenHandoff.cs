using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace MiroRix.Infrastructure.Enrollment;

/// <summary>
/// Hands a typed one-time enrollment token to the agent service, which runs as LocalSystem and
/// polls the file. The token never reaches disk in plain text.
/// </summary>
public static partial class BootstrapTokenHandoff
{
    /// <summary>
    /// The service reads the handoff with this same scope and entropy. LocalMachine scope is needed
    /// because the service runs under another account than the person typing the token.
    /// </summary>
    public const DataProtectionScope Scope = DataProtectionScope.LocalMachine;
    public static ReadOnlySpan<byte> Entropy => "MiroRix.BootstrapToken.v1"u8;

    public static async Task WriteAsync(string path, char[] token, CancellationToken cancellationToken = default)
    {
        // The message never contains the token, so a refused token cannot reach a log.
        if (!TokenRegex().IsMatch(token))
            throw new InvalidDataException("Enrollment token format is invalid.");
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Enrollment token handoff requires Windows DPAPI.");

        var directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(directory);
        var plain = Encoding.UTF8.GetBytes(token);
        var entropy = Entropy.ToArray();
        byte[]? protectedBytes = null;
        var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            protectedBytes = ProtectedData.Protect(plain, entropy, Scope);
            await File.WriteAllBytesAsync(temporaryPath, protectedBytes, cancellationToken).ConfigureAwait(false);
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
            CryptographicOperations.ZeroMemory(plain);
            CryptographicOperations.ZeroMemory(entropy);
            if (protectedBytes is not null) CryptographicOperations.ZeroMemory(protectedBytes);
        }
    }

    [GeneratedRegex("^taltavel_enroll_[A-Za-z0-9_-]+\\z", RegexOptions.CultureInvariant)]
    private static partial Regex TokenRegex();
}
