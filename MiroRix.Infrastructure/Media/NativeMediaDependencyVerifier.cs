/*
 * Checks that a native WebRTC binary and its licence notice both exist and that the binary's
 * SHA-256 matches the expected hex digest, returning a ready flag and a status code. Checks run in
 * a fixed order and stop at the first failure, so a missing binary is reported before a missing
 * licence or a bad checksum.
 */
using System.Security.Cryptography;

namespace MiroRix.Infrastructure.Media;

/// <summary>Describes a native Windows WebRTC binary with its expected SHA-256 checksum and licence notice.</summary>
public sealed record NativeMediaDependency(string BinaryPath, string Sha256,
    string LicenseNoticePath);

public sealed record NativeMediaVerification(bool Ready, string Code);

public sealed class NativeMediaDependencyVerifier
{
    public static NativeMediaVerification Verify(NativeMediaDependency dependency)
    {
        if (!File.Exists(dependency.BinaryPath))
        {
            return new(false, "NATIVE_WEBRTC_BINARY_MISSING");
        }

        if (!File.Exists(dependency.LicenseNoticePath))
        {
            return new(false, "NATIVE_WEBRTC_LICENSE_MISSING");
        }

        // The digest must be exactly 64 hex digits in either case, the 32 bytes of a SHA-256 hash,
        // before the file is read.
        if (string.IsNullOrWhiteSpace(dependency.Sha256) ||
            dependency.Sha256.Length != 64 ||
            dependency.Sha256.Any(character => !Uri.IsHexDigit(character)))
        {
            return new(false, "NATIVE_WEBRTC_CHECKSUM_INVALID");
        }

        using var stream = File.OpenRead(dependency.BinaryPath);
        var actual = SHA256.HashData(stream);
        var expected = Convert.FromHexString(dependency.Sha256).AsSpan();
        // Both sides are 32 bytes; the comparison takes the same time wherever they differ.
        if (!CryptographicOperations.FixedTimeEquals(actual, expected))
        {
            return new(false, "NATIVE_WEBRTC_CHECKSUM_MISMATCH");
        }

        return new(true, "NATIVE_WEBRTC_READY");
    }
}
