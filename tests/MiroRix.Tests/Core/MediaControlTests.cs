using System.Runtime.CompilerServices;
using MiroRix.Core.Media;

namespace MiroRix.Tests.Core;

public sealed class MediaControlTests
{
    [Fact]
    public void AdaptiveBitrateFollowsInteractionPressureAndScene()
    {
        var controller = new AdaptiveBitrateController();
        // The controller starts at the middle level.
        Assert.Equal(2_200, controller.CurrentKbps);
        // High scene activity jumps straight to the top level.
        Assert.Equal(4_200, controller.Observe(10, false, sceneActivity: SceneActivity.High));
        // The boost holds the top level for three further samples, then moderate pins the middle.
        for (var sample = 0; sample < 3; sample++)
            Assert.Equal(4_200, controller.Observe(10, false, sceneActivity: SceneActivity.Moderate));
        Assert.Equal(2_200, controller.Observe(10, false, sceneActivity: SceneActivity.Moderate));
        // Interactive use drops to the lowest level even while the scene is moderate.
        Assert.Equal(1_400, controller.Observe(10, false, interactive: true));

        var pressured = new AdaptiveBitrateController();
        pressured.Observe(10, false, sceneActivity: SceneActivity.High);
        // A sample of 50 instead of 10 cuts the High boost short at once, without waiting out the
        // hold.
        Assert.Equal(2_200, pressured.Observe(50, false, sceneActivity: SceneActivity.Moderate));
        // The second argument set to true drops to the lowest level.
        Assert.Equal(1_400, pressured.Observe(10, true));

        var quiet = new AdaptiveBitrateController();
        // Static scenes need three samples in a row before the bitrate falls.
        Assert.Equal(2_200, quiet.Observe(10, false, sceneActivity: SceneActivity.Static));
        Assert.Equal(2_200, quiet.Observe(10, false, sceneActivity: SceneActivity.Static));
        Assert.Equal(1_400, quiet.Observe(10, false, sceneActivity: SceneActivity.Static));

        var healthy = new AdaptiveBitrateController();
        // At 35, nine samples hold the middle level and the tenth promotes to the top.
        for (var sample = 0; sample < 9; sample++) Assert.Equal(2_200, healthy.Observe(35, false));
        Assert.Equal(4_200, healthy.Observe(35, false));
    }

    [Fact]
    public void CpuResolutionConstrainsAtOnceAndRecoversAfterThreeStableSamples()
    {
        var normal = new StreamProfile(1440, 900, 20, 2000);
        var constrained = new StreamProfile(1152, 720, 20, 1600);
        var controller = new CpuResolutionController(normal, constrained);
        // A first value of 31 constrains immediately, with no waiting.
        Assert.Equal(constrained, controller.Observe(31, 10));
        controller.Observe(10, 60);
        controller.Observe(10, 60);
        // A second value of 70 does not constrain, but it resets the stable count. Three more
        // samples at 60 are then needed, so normal returns only at the third.
        Assert.Equal(constrained, controller.Observe(10, 70));
        Assert.Equal(constrained, controller.Observe(10, 60));
        Assert.Equal(constrained, controller.Observe(10, 60));
        Assert.Equal(normal, controller.Observe(10, 60));
        // A second value of 80 constrains again immediately.
        Assert.Equal(constrained, controller.Observe(5, 80));
    }

    [Fact]
    public void AdaptiveStreamStepsDownAtOnceAndUpAfterFiveHealthySamples()
    {
        var controller = new AdaptiveStreamController();
        var healthy = new NetworkSample(50, 0, 10);
        // A second value of 5 steps down to 480 at once. A first value of 300 then keeps it there.
        Assert.Equal(480, controller.Observe(new NetworkSample(50, 5, 10)).Height);
        Assert.Equal(480, controller.Observe(new NetworkSample(300, 0, 10)).Height);
        for (var sample = 0; sample < 4; sample++) controller.Observe(healthy);
        // A second value of 2 breaks the healthy streak, so five fresh healthy samples are needed
        // before 720 comes back.
        controller.Observe(new NetworkSample(50, 2, 10));
        for (var sample = 0; sample < 4; sample++) Assert.Equal(480, controller.Observe(healthy).Height);
        Assert.Equal(720, controller.Observe(healthy).Height);
    }

    [Fact]
    public void SceneDetectorGradesChangeAndKeyFramesAreThrottled()
    {
        var detector = new SceneChangeDetector();
        // The first frame has nothing to compare with, so its activity is Unknown. An identical
        // second frame is Static.
        Assert.Equal(SceneActivity.Unknown, detector.Observe(Solid(64, 36, 0)).Activity);
        Assert.Equal(SceneActivity.Static, detector.Observe(Solid(64, 36, 0)).Activity);

        // Only a 4×2 block at the top-left changes, and alpha stays 0. That grades as Moderate,
        // with the dirty region matching the block.
        var pixels = new byte[64 * 36 * 4];
        for (var y = 0; y < 2; y++)
            for (var x = 0; x < 4; x++)
                pixels.AsSpan((y * 64 + x) * 4, 3).Fill(255);
        var moderate = detector.Observe(new BgraFrameBuffer(64, 36, 64 * 4, pixels));
        Assert.Equal(SceneActivity.Moderate, moderate.Activity);
        Assert.Equal(new DirtyRegion(0, 0, 4, 2), moderate.Region);

        var full = detector.Observe(Solid(64, 36, 200));
        Assert.Equal(SceneActivity.High, full.Activity);
        Assert.Throws<ArgumentException>(() => detector.Observe(new BgraFrameBuffer(2, 2, 4, new byte[16])));

        // Key frames are requested only for High change, and at most once per two seconds: 1 s
        // later is refused, 2 s later is allowed.
        var keyFrames = new SceneKeyFrameController();
        var start = DateTimeOffset.UtcNow;
        Assert.False(keyFrames.ShouldRequest(moderate, start));
        Assert.True(keyFrames.ShouldRequest(full, start));
        Assert.False(keyFrames.ShouldRequest(full, start.AddSeconds(1)));
        Assert.True(keyFrames.ShouldRequest(full, start.AddSeconds(2)));
    }

    [Fact]
    public async Task LatestFrameBufferHandsOverOneFrameAndReportsCompletion()
    {
        using var buffer = new LatestFrameBuffer();
        var first = Frame(1);
        Assert.True(await buffer.PublishAsync(first, CancellationToken.None));
        Assert.Same(first, await buffer.ReadAsync(CancellationToken.None));

        // After completing with an error, a publish returns false and disposes the frame it was
        // handed. A read throws, carrying the cause as the inner exception.
        buffer.Complete(new IOException("device lost"));
        var late = Frame(2);
        Assert.False(await buffer.PublishAsync(late, CancellationToken.None));
        Assert.True(((Surface)late.NativeSurface).Disposed);
        var failure = await Assert.ThrowsAsync<InvalidOperationException>(() => buffer.ReadAsync(CancellationToken.None).AsTask());
        Assert.IsType<IOException>(failure.InnerException);

        using var clean = new LatestFrameBuffer();
        var pending = Frame(3);
        Assert.True(await clean.PublishAsync(pending, CancellationToken.None));
        // A clean completion still delivers the pending frame. The next read returns null, and the
        // 5 s wait keeps a hang from stalling the test.
        clean.Complete();
        Assert.Same(pending, await clean.ReadAsync(CancellationToken.None));
        Assert.Null(await clean.ReadAsync(CancellationToken.None).AsTask().WaitAsync(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public async Task LatestFrameBufferReleasesAFrameWhosePublishIsCancelled()
    {
        using var buffer = new LatestFrameBuffer();
        // The slot is already full, so this publish waits until cancelled. The frame is then
        // disposed because the buffer owned it from the call on.
        await buffer.PublishAsync(Frame(1), CancellationToken.None);
        var blocked = Frame(2);
        using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(50));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => buffer.PublishAsync(blocked, cancel.Token).AsTask());
        Assert.True(((Surface)blocked.NativeSurface).Disposed);
    }

    [Fact]
    public async Task CaptureBoostCoalescesRequests()
    {
        using var boost = new CaptureBoostSignal();
        // Two requests before a wait coalesce into a single signal, so a second wait times out.
        boost.Request();
        boost.Request();
        Assert.True(await boost.WaitAsync(TimeSpan.FromSeconds(1), CancellationToken.None));
        Assert.False(await boost.WaitAsync(TimeSpan.FromMilliseconds(20), CancellationToken.None));
    }

    [Fact]
    public async Task ViewOnlyPipelineSendsEncodedFramesAndShutsDownInOrder()
    {
        var log = new List<string>();
        var source = new FakeSource(log, 3);
        var encoder = new FakeEncoder(log);
        var peer = new FakePeer(log);
        var pipeline = new ViewOnlyMediaPipeline(source, encoder, peer, new AdaptiveStreamController());
        // The pipeline forwards the peer's key-frame requests to the encoder from construction,
        // before RunAsync is called.
        peer.RequestKeyFrame();
        Assert.True(encoder.KeyFrameRequested);

        var telemetry = await pipeline.RunAsync(() => new NetworkSample(40, 0, 0), CancellationToken.None);

        // Three frames are captured, but the second encodes empty and is not sent. That leaves 2
        // frames of 3 bytes each.
        Assert.Equal(2, telemetry.FramesSent);
        Assert.Equal(2 * 3, telemetry.BytesSent);
        Assert.Equal("direct", telemetry.ConnectionType);
        // Every captured frame is disposed, including the one whose encoding came back empty.
        Assert.All(source.Frames, frame => Assert.True(((Surface)frame.NativeSurface).Disposed));
        // The peer is closed first, then the peer, encoder and source are disposed in that order.
        // Afterwards the key-frame handler is unsubscribed.
        Assert.Equal(new[] { "close", "peer", "encoder", "source" }, log);
        Assert.False(peer.HasKeyFrameHandler);
    }

    private static BgraFrameBuffer Solid(int width, int height, byte value)
    {
        var pixels = new byte[width * height * 4];
        pixels.AsSpan().Fill(value);
        return new BgraFrameBuffer(width, height, width * 4, pixels);
    }

    private static CapturedFrame Frame(long sequence) => new(sequence, 2, 2, DateTimeOffset.UtcNow, new Surface());

    private sealed class Surface : IDisposable
    {
        public bool Disposed { get; private set; }
        public void Dispose() => Disposed = true;
    }

    private sealed class FakeSource(List<string> log, int count) : IScreenFrameSource
    {
        public List<CapturedFrame> Frames { get; } = [];

        public async IAsyncEnumerable<CapturedFrame> CaptureAsync(StreamProfile profile, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            for (var sequence = 1; sequence <= count; sequence++)
            {
                // Yielding makes each frame arrive asynchronously, as a real capture would.
                await Task.Yield();
                var frame = Frame(sequence);
                Frames.Add(frame);
                yield return frame;
            }
        }

        public ValueTask DisposeAsync()
        {
            log.Add("source");
            return ValueTask.CompletedTask;
        }
    }

    private sealed class FakeEncoder(List<string> log) : IKeyFrameControllableEncoder
    {
        public bool KeyFrameRequested { get; private set; }
        public void RequestKeyFrame() => KeyFrameRequested = true;

        // The second frame comes back empty, as an encoder that buffered its input does.
        public ValueTask<EncodedVideoFrame> EncodeAsync(CapturedFrame frame, StreamProfile profile, CancellationToken cancellationToken) =>
            ValueTask.FromResult(new EncodedVideoFrame(frame.Sequence, frame.Sequence == 1,
                frame.Sequence == 2 ? ReadOnlyMemory<byte>.Empty : new byte[3], frame.CapturedAt));

        public ValueTask DisposeAsync()
        {
            log.Add("encoder");
            return ValueTask.CompletedTask;
        }
    }

    private sealed class FakePeer(List<string> log) : IWebRtcSignalingPeer
    {
        /// <summary>
        /// These events are never raised in the tests, so subscribing to them does nothing.
        /// </summary>
        public event Action<WebRtcSessionDescription>? LocalDescription { add { } remove { } }
        public event Action<WebRtcIceCandidate>? LocalCandidate { add { } remove { } }
        public event Action? KeyFrameRequested;
        public bool HasKeyFrameHandler => KeyFrameRequested is not null;
        public void RequestKeyFrame() => KeyFrameRequested?.Invoke();
        public string State => "CONNECTED";
        public string ConnectionType => "direct";
        public ValueTask StartAsync(CancellationToken cancellationToken) => ValueTask.CompletedTask;
        public ValueTask SetRemoteDescriptionAsync(WebRtcSessionDescription description, CancellationToken cancellationToken) => ValueTask.CompletedTask;
        public ValueTask AddRemoteCandidateAsync(WebRtcIceCandidate candidate, CancellationToken cancellationToken) => ValueTask.CompletedTask;
        public ValueTask SendAsync(EncodedVideoFrame frame, CancellationToken cancellationToken) => ValueTask.CompletedTask;

        public ValueTask CloseAsync(CancellationToken cancellationToken)
        {
            log.Add("close");
            return ValueTask.CompletedTask;
        }

        public ValueTask DisposeAsync()
        {
            log.Add("peer");
            return ValueTask.CompletedTask;
        }
    }
}
