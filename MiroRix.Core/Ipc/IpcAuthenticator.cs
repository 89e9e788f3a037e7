/*
 * Signs and checks IPC envelopes with HMAC-SHA256 over a shared key. Sign accepts only
 * allow-listed types and stamps the current time and a random 16-byte hex nonce. Verify rejects
 * envelopes with the wrong version, an unlisted type, a payload over 16,384 characters, a
 * timestamp outside the skew, a bad signature, or a nonce already seen. Accepted nonces live in a
 * shared concurrent map that is pruned once it holds more than 4096 entries.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace MiroRix.Core.Ipc;

public sealed class IpcAuthenticator
{
    private const int CurrentVersion = 1;

    private static readonly HashSet<string> AllowedMessageTypes = new(StringComparer.Ordinal)
    {
        "helper.hello",
        "helper.status",
        "service.shutdown"
    };

    private readonly byte[] key;
    private readonly TimeProvider timeProvider;
    private readonly ConcurrentDictionary<string, long> acceptedNonces;

    public IpcAuthenticator(ReadOnlyMemory<byte> key, TimeProvider? timeProvider = null)
    {
        // Copying the key means later changes to the caller's buffer don't alter signatures.
        this.key = key.ToArray();
        this.timeProvider = timeProvider ?? TimeProvider.System;
        acceptedNonces = new ConcurrentDictionary<string, long>(StringComparer.Ordinal);
    }

    public IpcEnvelope Sign(string type, string correlationId, string payload)
    {
        ValidateType(type);
        var sentAt = timeProvider.GetUtcNow().ToUnixTimeMilliseconds();
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        var signature = ComputeSignature(CurrentVersion, type, correlationId, sentAt, nonce, payload);
        return new IpcEnvelope(CurrentVersion, type, correlationId, sentAt, nonce, payload, signature);
    }

    public bool Verify(IpcEnvelope envelope, TimeSpan maximumClockSkew)
    {
        if (envelope.Version != CurrentVersion ||
            !AllowedMessageTypes.Contains(envelope.Type) ||
            envelope.Payload.Length > 16 * 1024)
        {
            return false;
        }

        var sentAt = DateTimeOffset.FromUnixTimeMilliseconds(envelope.SentAtUnixMilliseconds);
        // Duration makes the check symmetric, so envelopes dated too far in the future fail as
        // well as stale ones.
        if ((timeProvider.GetUtcNow() - sentAt).Duration() > maximumClockSkew)
        {
            return false;
        }

        var expected = ComputeSignature(
            envelope.Version,
            envelope.Type,
            envelope.CorrelationId,
            envelope.SentAtUnixMilliseconds,
            envelope.Nonce,
            envelope.Payload);
        // Both hex strings are compared in fixed time, and differing lengths return false.
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(envelope.Signature)))
        {
            return false;
        }

        // The nonce is recorded only after the signature passes, so envelopes that fail the
        // signature add no entries. A repeated nonce is treated as a replay.
        if (!acceptedNonces.TryAdd(envelope.Nonce, envelope.SentAtUnixMilliseconds))
        {
            return false;
        }

        if (acceptedNonces.Count > 4096)
        {
            // Entries older than now minus the skew would already fail the time check, so dropping
            // them keeps replay protection. For example, with a 30 s skew, nonces sent more than
            // 30 s ago are removed.
            var cutoff = timeProvider.GetUtcNow().Subtract(maximumClockSkew).ToUnixTimeMilliseconds();
            foreach (var item in acceptedNonces.Where(item => item.Value < cutoff))
            {
                acceptedNonces.TryRemove(item.Key, out _);
            }
        }

        return true;
    }

    private string ComputeSignature(int version, string type, string correlationId, long sentAt, string nonce, string payload)
    {
        // Every envelope field except the signature goes into the signed text, so changing any of
        // them invalidates the signature.
        var canonical = $"{version}\n{type}\n{correlationId}\n{sentAt}\n{nonce}\n{payload}";
        return Convert.ToHexString(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(canonical)));
    }

    private static void ValidateType(string type)
    {
        if (!AllowedMessageTypes.Contains(type))
        {
            throw new ArgumentException("IPC message type is not allow-listed.", nameof(type));
        }
    }
}

public sealed record IpcEnvelope(
    int Version,
    string Type,
    string CorrelationId,
    long SentAtUnixMilliseconds,
    string Nonce,
    string Payload,
    string Signature);
