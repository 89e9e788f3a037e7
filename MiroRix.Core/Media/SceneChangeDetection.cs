namespace MiroRix.Core.Media;

public sealed record DirtyRegion(int X, int Y, int Width, int Height);

public sealed record SceneChangeSample(
    SceneActivity Activity,
    double ChangedPercent,
    DirtyRegion? Region);

/// <summary>
/// Estimates visible scene motion from fixed analysis cells.
/// </summary>
public sealed class SceneChangeDetector
{
    private const int Columns = 64;
    private const int Rows = 36;
    private const int PixelDeltaThreshold = 14;
    private byte[]? previousLuma;

    public SceneChangeSample Observe(BgraFrameBuffer frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        if (frame.Width <= 0 || frame.Height <= 0 || frame.Stride < checked(frame.Width * 4) ||
            frame.Pixels.Length < checked(frame.Stride * frame.Height))
        {
            throw new ArgumentException("Invalid BGRA frame dimensions.", nameof(frame));
        }

        var source = frame.Pixels.Span;
        var current = new byte[Columns * Rows];
        var index = 0;
        for (var row = 0; row < Rows; row++)
        {
            // Samples one pixel per cell on a 64 by 36 grid; the clamp keeps the index inside the
            // frame when it has fewer rows than the grid.
            var py = Math.Min(frame.Height - 1, row * frame.Height / Rows);
            for (var col = 0; col < Columns; col++)
            {
                var px = Math.Min(frame.Width - 1, col * frame.Width / Columns);
                var offset = py * frame.Stride + px * 4;
                // Integer luma from BGRA bytes, weights 54, 183 and 19 summing to 256 so the shift
                // keeps results in 0 to 255.
                current[index++] = (byte)((source[offset + 2] * 54 + source[offset + 1] * 183 + source[offset] * 19) >> 8);
            }
        }

        // The first frame has nothing to compare against, so it only seeds the baseline and
        // reports Unknown.
        if (previousLuma is null)
        {
            previousLuma = current;
            return new SceneChangeSample(SceneActivity.Unknown, 0, null);
        }

        var changed = 0;
        var minColumn = Columns;
        var minRow = Rows;
        var maxColumn = -1;
        var maxRow = -1;
        for (var offset = 0; offset < current.Length; offset++)
        {
            // A cell counts as changed only when its luma moved by 14 or more.
            if (Math.Abs(current[offset] - previousLuma[offset]) < PixelDeltaThreshold) continue;
            changed++;
            var row = offset / Columns;
            var col = offset % Columns;
            minColumn = Math.Min(minColumn, col);
            minRow = Math.Min(minRow, row);
            maxColumn = Math.Max(maxColumn, col);
            maxRow = Math.Max(maxRow, row);
        }

        previousLuma = current;
        var percent = changed * 100.0 / current.Length;
        // Maps the changed cell bounds back to pixels, e.g. column 10 on a 1920-wide frame starts
        // at x 300; width is at least 1.
        var region = changed == 0
            ? null
            : new DirtyRegion(
                minColumn * frame.Width / Columns,
                minRow * frame.Height / Rows,
                Math.Max(1, (maxColumn + 1) * frame.Width / Columns - minColumn * frame.Width / Columns),
                Math.Max(1, (maxRow + 1) * frame.Height / Rows - minRow * frame.Height / Rows));
        // One changed cell of 2304 is about 0.043 percent, so at least 4 cells are needed for Moderate.
        var activity = percent switch
        {
            >= 18 => SceneActivity.High,
            >= 0.15 => SceneActivity.Moderate,
            _ => SceneActivity.Static
        };
        return new SceneChangeSample(activity, percent, region);
    }
}

public sealed class SceneKeyFrameController
{
    private static readonly TimeSpan MinimumInterval = TimeSpan.FromSeconds(2);
    private const double LargeTransitionPercent = 65;
    private DateTimeOffset? lastRequestAt;

    public bool ShouldRequest(SceneChangeSample sample, DateTimeOffset observedAt)
    {
        // Only High samples with 65 percent or more of cells changed qualify.
        if (sample.Activity != SceneActivity.High || sample.ChangedPercent < LargeTransitionPercent)
            return false;
        // At most one request every 2 seconds; a rejected sample does not reset the timer.
        if (lastRequestAt is not null && observedAt - lastRequestAt < MinimumInterval)
            return false;

        lastRequestAt = observedAt;
        return true;
    }
}
