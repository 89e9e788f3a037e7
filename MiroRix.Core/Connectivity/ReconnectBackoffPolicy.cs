using System.Security.Cryptography;

namespace MiroRix.Core.Connectivity;

/// <summary>
/// Produces capped, randomized reconnect delays so delayed Socket.IO notifications
/// cannot cause a TURN allocation/failure exponential storm.
/// </summary>
public sealed class ReconnectBackoffPolicy(TimeSpan initialDelay, TimeSpan maximumDelay)
{
    public TimeSpan DelayForAttempt(int attempt, double? jitterSample = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(attempt);
        // Bounds are checked per call because the constructor accepts any values.
        if (initialDelay <= TimeSpan.Zero || maximumDelay < initialDelay)
        {
            throw new InvalidOperationException("Reconnect delay bounds are invalid.");
        }

        // The double-based trend already saturates at maximumDelay; cap the
        // exponent before casting to double so large reconnect attempts
        // cannot overflow it or make checked casts throw.
        var boundedAttempt = Math.Min(attempt, 30);
        // Example: initial 2s, attempt 3 gives 16000 ms, capped at the maximum; attempt 0 already
        // yields the full initial delay.
        var exponentialMilliseconds = Math.Min(
            initialDelay.TotalMilliseconds * Math.Pow(2, boundedAttempt),
            maximumDelay.TotalMilliseconds);

        // Keep deterministic tests possible without storing mutable randomness state.
        // 0 = half delay, 1 = full delay.
        var randomUnit = jitterSample ?? RandomNumberGenerator.GetInt32(0, 10_001) / 10_000.0;
        // Only an explicitly supplied sample can fall outside the range; the generated one is
        // always within 0 to 1.
        if (randomUnit is < 0 or > 1)
        {
            throw new ArgumentOutOfRangeException(nameof(jitterSample));
        }
        // Example: 16000 ms with jitter 0.5 gives 8000 + 4000 = 12000 ms.
        return TimeSpan.FromMilliseconds((exponentialMilliseconds / 2.0) + ((exponentialMilliseconds / 2.0) * randomUnit));
    }
}
