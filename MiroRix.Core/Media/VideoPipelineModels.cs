/*
 * Defines the stream and network sample records and a controller that walks a fixed three-rung
 * profile ladder. A single degraded metric drops one rung at once. Climbing one rung takes five
 * consecutive samples where all three metrics are healthy, and any other sample resets that count.
 */
namespace MiroRix.Core.Media;

public sealed record StreamProfile(
    int Width,
    int Height,
    int FramesPerSecond,
    int BitrateKbps);

public sealed record NetworkSample(
    int RoundTripMilliseconds,
    double PacketLossPercent,
    int EncodeLatencyMilliseconds);

/// <summary>
/// Steps the stream profile down quickly under bad network conditions and recovers conservatively.
/// </summary>
public sealed class AdaptiveStreamController
{
    private static readonly StreamProfile[] Profiles =
    [
        new(854, 480, 15, 800),
        new(1280, 720, 24, 2_000),
        new(1920, 1080, 30, 4_000),
    ];

    /// <summary>
    /// Starts at the middle rung, 1280x720 at 24 fps.
    /// </summary>
    private int _profileIndex = 1;
    private int _healthySamples;

    public StreamProfile Current => Profiles[_profileIndex];

    public StreamProfile Observe(NetworkSample sample)
    {
        var degraded = sample.PacketLossPercent >= 5 ||
                       sample.RoundTripMilliseconds >= 300 ||
                       sample.EncodeLatencyMilliseconds >= 80;
        var healthy = sample.PacketLossPercent < 1 &&
                      sample.RoundTripMilliseconds < 120 &&
                      sample.EncodeLatencyMilliseconds < 35;

        if (degraded)
        {
            _healthySamples = 0;
            // Clamped at rung zero, so further degradation keeps 854x480.
            _profileIndex = Math.Max(0, _profileIndex - 1);
            return Current;
        }

        _healthySamples = healthy ? _healthySamples + 1 : 0;
        if (_healthySamples >= 5)
        {
            // Clamped at the top rung; resetting the count means each climb needs five fresh
            // healthy samples.
            _profileIndex = Math.Min(Profiles.Length - 1, _profileIndex + 1);
            _healthySamples = 0;
        }

        return Current;
    }
}
