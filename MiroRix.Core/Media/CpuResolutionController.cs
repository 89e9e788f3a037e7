/*
 * Picks between two caller-supplied stream profiles from CPU load samples. Observe switches to the
 * constrained profile as soon as either system or agent load reaches its high threshold. It
 * switches back only after three consecutive samples at or below both lower stable thresholds.
 * Current and Observe share one lock.
 */
namespace MiroRix.Core.Media;

/// <summary>
/// Chooses safer streaming dimensions when the host is saturated. The controller has hysteresis so
/// a brief CPU burst cannot rapidly alternate between two output resolutions.
/// </summary>
public sealed class CpuResolutionController
{
    private const double HighSystemCpu = 80;
    private const double HighAgentCpu = 30;
    private const double StableSystemCpu = 65;
    private const double StableAgentCpu = 20;
    private const int StableSamplesToRecover = 3;

    private readonly object sync = new();
    private readonly StreamProfile normal;
    private readonly StreamProfile constrained;
    /// <summary>
    /// Counts consecutive calm samples seen while constrained; any other sample resets it.
    /// </summary>
    private int stableSamples;
    private bool constrainedMode;

    public CpuResolutionController(StreamProfile normal, StreamProfile constrained)
    {
        this.normal = normal;
        this.constrained = constrained;
    }

    public StreamProfile Current
    {
        get
        {
            lock (sync) return constrainedMode ? constrained : normal;
        }
    }

    public StreamProfile Observe(double agentCpuPercent, double systemCpuPercent)
    {
        lock (sync)
        {
            if (systemCpuPercent >= HighSystemCpu || agentCpuPercent >= HighAgentCpu)
            {
                constrainedMode = true;
                stableSamples = 0;
            }
            else if (constrainedMode &&
                     systemCpuPercent <= StableSystemCpu &&
                     agentCpuPercent <= StableAgentCpu)
            {
                stableSamples++;
                if (stableSamples >= StableSamplesToRecover)
                {
                    constrainedMode = false;
                    stableSamples = 0;
                }
            }
            else
            {
                // A load between the stable and high thresholds, such as system 70 with agent 10
                // while constrained, restarts the recovery count, so the three calm samples must
                // come without a break.
                stableSamples = 0;
            }

            return constrainedMode ? constrained : normal;
        }
    }
}
