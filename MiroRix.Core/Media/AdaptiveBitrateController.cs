namespace MiroRix.Core.Media;

/// <summary>
/// Conservative AIMD-style controller for encoded media throughput.
/// </summary>
public sealed class AdaptiveBitrateController
{
    /// <summary>
    /// Index 1 (2200 kbps) is the starting level; level is always a valid index into this array.
    /// </summary>
    private static readonly int[] LevelsKbps = [1_400, 2_200, 4_200];
    private int level = 1;
    private int healthySamples;
    private int staticSamples;
    private int motionBoostSamples;

    public int CurrentKbps => LevelsKbps[level];

    /// <param name="encodeLatencyMilliseconds">Observed encoder latency.</param>
    /// <param name="staleFrameObserved">Whether copy/encode indicates stale screen content.</param>
    /// <param name="interactive">Whether the desktop currently has change/cursor/input activity.</param>
    /// <param name="sceneActivity">Sampled scene activity; <see cref="SceneActivity.Unknown"/> falls back to latency-based adjustment.</param>
    public int Observe(int encodeLatencyMilliseconds, bool staleFrameObserved, bool interactive = false, SceneActivity sceneActivity = SceneActivity.Unknown)
    {
        // Interaction drops to the lowest level immediately but leaves any motion boost count
        // intact.
        if (interactive)
        {
            healthySamples = 0;
            staticSamples = 0;
            level = 0;
            return CurrentKbps;
        }

        // Encoder pressure wins over scene activity: one bad sample steps down one level and
        // cancels the boost.
        if (staleFrameObserved || encodeLatencyMilliseconds >= 50)
        {
            healthySamples = 0;
            staticSamples = 0;
            motionBoostSamples = 0;
            level = Math.Max(0, level - 1);
            return CurrentKbps;
        }

        if (sceneActivity == SceneActivity.High)
        {
            healthySamples = 0;
            staticSamples = 0;
            // Holds the top level for three further samples after high activity ends.
            motionBoostSamples = 3;
            level = LevelsKbps.Length - 1;
            return CurrentKbps;
        }

        if (motionBoostSamples > 0)
        {
            motionBoostSamples--;
            level = LevelsKbps.Length - 1;
            return CurrentKbps;
        }

        if (sceneActivity == SceneActivity.Static)
        {
            // Require repeated static scene samples before stepping down so ordinary recovery bursts are not penalised.
            healthySamples = 0;
            // Three consecutive static samples drop to 1400 kbps; any non-static sample resets the
            // count.
            staticSamples++;
            if (staticSamples >= 3)
            {
                level = 0;
            }
            return CurrentKbps;
        }

        staticSamples = 0;
        if (sceneActivity == SceneActivity.Moderate)
        {
            healthySamples = 0;
            // Moderate activity pins the middle level regardless of latency.
            level = 1;
            return CurrentKbps;
        }

        // Convert fast healthy samples into one useful step up only after a sustained period.
        if (encodeLatencyMilliseconds <= 35)
        {
            healthySamples++;
            if (healthySamples >= 10)
            {
                level = Math.Min(LevelsKbps.Length - 1, level + 1);
                healthySamples = 0;
            }
        }
        else
        {
            healthySamples = 0;
        }

        return CurrentKbps;
    }
}
