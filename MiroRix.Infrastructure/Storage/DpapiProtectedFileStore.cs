using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using MiroRix.Core.Security;

namespace MiroRix.Infrastructure.Storage;

/// <summary>
/// Stores agent secrets as DPAPI ciphertext. The value is encrypted before it
/// leaves the process.
/// </summary>
public sealed partial class DpapiProtectedFileStore : IProtectedSecretStore
{
    private static readonly byte[] OptionalEntropy = Encoding.UTF8.GetBytes("MiroRix.v1");

    private readonly string directory;

    public DpapiProtectedFileStore(string directory)
    {
        this.directory = directory;
    }

    public async Task WriteAsync(string name, ReadOnlyMemory<byte> secret, CancellationToken cancellationToken = default)
    {
        EnsureWindows();
        var path = PathFor(name);
        Directory.CreateDirectory(directory);
        var protectedBytes = ProtectedData.Protect(
            secret.ToArray(),
            OptionalEntropy,
            DataProtectionScope.CurrentUser);
        var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllBytesAsync(temporaryPath, protectedBytes, cancellationToken).ConfigureAwait(false);
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
            CryptographicOperations.ZeroMemory(protectedBytes);
        }
    }

    public async Task<byte[]?> ReadAsync(string name, CancellationToken cancellationToken = default)
    {
        EnsureWindows();
        var path = PathFor(name);
        if (!File.Exists(path)) return null;
        var protectedBytes = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
        try
        {
            return ProtectedData.Unprotect(
                protectedBytes,
                OptionalEntropy,
                DataProtectionScope.CurrentUser);
        }
        catch (CryptographicException exception)
        {
            throw new InvalidDataException("Protected agent state is corrupt or unavailable.", exception);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(protectedBytes);
        }
    }

    public Task DeleteAsync(string name, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var path = PathFor(name);
        if (File.Exists(path)) File.Delete(path);
        return Task.CompletedTask;
    }

    private string PathFor(string name)
    {
        if (!SafeNameRegex().IsMatch(name))
            throw new ArgumentException("Secret name contains unsupported characters.", nameof(name));
        return Path.Combine(directory, name + ".protected");
    }

    private static void EnsureWindows()
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Taltavel protected storage requires Windows DPAPI.");
    }

    [GeneratedRegex("^[A-Za-z0-9._-]{1,80}$", RegexOptions.CultureInvariant)]
    private static partial Regex SafeNameRegex();
}
