/*
 * Stores named secret bytes through async write, read and delete calls; ReadAsync may return null
 * instead of bytes.
 */
namespace MiroRix.Core.Security;

public interface IProtectedSecretStore
{
    Task WriteAsync(string name, ReadOnlyMemory<byte> secret, CancellationToken cancellationToken = default);
    Task<byte[]?> ReadAsync(string name, CancellationToken cancellationToken = default);
    Task DeleteAsync(string name, CancellationToken cancellationToken = default);
}
