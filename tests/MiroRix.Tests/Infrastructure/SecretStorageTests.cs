using MiroRix.Infrastructure.Enrollment;
using MiroRix.Infrastructure.Storage;

namespace MiroRix.Tests.Infrastructure;

public sealed class SecretStorageTests
{
    /// <summary>
    /// Empty, prefix-only, wrong prefix, inner whitespace and trailing newline are all malformed.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("taltavel_enroll_")]
    [InlineData("other_enroll_abc")]
    [InlineData("taltavel_enroll_ab cd")]
    [InlineData("taltavel_enroll_abc\n")]
    public async Task HandoffRefusesAMalformedTokenWithoutEchoingIt(string token)
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "bootstrap.token");
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => BootstrapTokenHandoff.WriteAsync(path, token.ToCharArray()));
        // The message must not include any of the token text.
        Assert.DoesNotContain("enroll", error.Message, StringComparison.Ordinal);
        // The form check runs before the directory is created, so a refused token leaves nothing
        // on disk.
        Assert.False(Directory.Exists(Path.GetDirectoryName(path)));
    }

    [Fact]
    public async Task HandoffPassesAWellFormedTokenOnToDpapi()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "bootstrap.token");
        // Off Windows the token passes the form check and stops only where DPAPI is needed.
        await Assert.ThrowsAsync<PlatformNotSupportedException>(() =>
            BootstrapTokenHandoff.WriteAsync(path, "taltavel_enroll_Ab-9_x".ToCharArray()));
        Assert.False(File.Exists(path));
    }

    [Fact]
    public async Task ProtectedStoreChecksNamesAndDeletesWithoutDpapi()
    {
        var directory = Directory.CreateTempSubdirectory();
        try
        {
            var store = new DpapiProtectedFileStore(directory.FullName);
            var path = Path.Combine(directory.FullName, "device-credential.protected");
            // Files are named after the key plus ".protected". Deleting needs no DPAPI, so this
            // runs on any platform.
            File.WriteAllText(path, "ciphertext");
            await store.DeleteAsync("device-credential");
            Assert.False(File.Exists(path));

            // Traversal, separators, empty names and names over 80 characters are refused.
            foreach (var name in new[] { "../outside", "a/b", "", new string('a', 81) })
                await Assert.ThrowsAsync<ArgumentException>(() => store.DeleteAsync(name));
        }
        finally
        {
            directory.Delete(recursive: true);
        }
    }
}
