using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json.Nodes;
using MiroRix.Core.Media;
using MiroRix.Infrastructure.Ipc;
using MiroRix.Infrastructure.Media;
using System.Runtime.InteropServices;
using System.Net;
using System.Net.NetworkInformation;
using System.Collections.Concurrent;
using System.Security.Principal;
using System.Text.Json;
using MiroRix.Core.Connectivity;
using MiroRix.Core.RemoteInput;
using MiroRix.Core.RemoteSessions;
using MiroRix.Infrastructure.RemoteInput;

namespace MiroRix.Desktop;

internal static class RemoteDesktopRuntime
{
    private static readonly TimeSpan BrokerCallTimeout = TimeSpan.FromSeconds(6);
    private static readonly StreamProfile VideoProfile = new(Width: 1440, Height: 900,
        FramesPerSecond: 20, BitrateKbps: 2000);
    private static readonly StreamProfile CpuConstrainedVideoProfile = new(Width: 1152,
        Height: 720, FramesPerSecond: 20, BitrateKbps: 1600);
    private static readonly TimeSpan SessionPollInterval = TimeSpan.FromMilliseconds(1100);
    private const string PipeName = "Taltavel.Session.v1";
    /// <summary>
    /// The pipe server is expected to be owned by LocalSystem; connections are made against that SID.
    /// </summary>
    private static readonly SecurityIdentifier ServiceOwner = new(WellKnownSidType.LocalSystemSid, null);
    /// <summary>
    /// How long a disconnected or failed peer may try to recover before the session ends.
    /// </summary>
    private static readonly TimeSpan PeerGrace = TimeSpan.FromSeconds(10);
    private static readonly JsonSerializerOptions WireJson = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };

    private sealed class StreamMetrics
    {
        private readonly object sync = new();
        private long sampledAt = Stopwatch.GetTimestamp();
        private long frames;
        private long bytes;
        private long sampledFrames;
        private long sampledBytes;
        private int width, height, captureLatencyMs, encodeLatencyMs, sendLatencyMs;
        private long staleFrames;
        private long reconnectCount;
        private long captureBoostCount;
        private long forcedKeyFrameCount;
        private int sceneActivity;
        private int sceneChangePercent;
        private int targetBitrateKbps = VideoProfile.BitrateKbps;
        private string? dirtyRegion;

        public long FrameCount => Interlocked.Read(ref frames);

        public void RecordCapture(int milliseconds) => Volatile.Write(ref captureLatencyMs, milliseconds);
        public void RecordEncode(int milliseconds) => Volatile.Write(ref encodeLatencyMs, milliseconds);
        public void RecordSend(int milliseconds) => Volatile.Write(ref sendLatencyMs, milliseconds);
        public void RecordStaleFrame() => Interlocked.Increment(ref staleFrames);
        public void RecordReconnect() => Interlocked.Increment(ref reconnectCount);
        public void RecordCaptureBoost() => Interlocked.Increment(ref captureBoostCount);
        public void RecordForcedKeyFrame() => Interlocked.Increment(ref forcedKeyFrameCount);
        public void RecordScene(SceneActivity activity, double changedPercent, int targetKbps,
            DirtyRegion? region)
        {
            Volatile.Write(ref sceneActivity, (int)activity);
            Volatile.Write(ref sceneChangePercent, (int)Math.Clamp(Math.Round(changedPercent), 0, 100));
            Volatile.Write(ref targetBitrateKbps, targetKbps);
            Volatile.Write(ref dirtyRegion, region is null
                ? null
                : $"{region.X},{region.Y},{region.Width},{region.Height}");
        }
        public void RecordFrame(int frameWidth, int frameHeight, int payloadBytes)
        {
            Volatile.Write(ref width, frameWidth);
            Volatile.Write(ref height, frameHeight);
            Interlocked.Add(ref bytes, payloadBytes);
            Interlocked.Increment(ref frames);
        }

        /// <summary>
        /// The lock keeps concurrent snapshots from sharing one baseline. Each call measures fps
        /// and kbps since the previous call and then moves the baseline forward.
        /// </summary>
        public StreamTelemetrySnapshot Snapshot()
        {
            lock (sync)
            {
                var now = Stopwatch.GetTimestamp();
                // The 1 ms floor avoids dividing by zero when two snapshots fall on the same tick.
                var elapsed = Math.Max(0.001, Stopwatch.GetElapsedTime(sampledAt, now).TotalSeconds);
                var totalFrames = Interlocked.Read(ref frames);
                var totalBytes = Interlocked.Read(ref bytes);
                // Example: 40 new frames over 2 s gives 20 fps. The result is capped at 0–60.
                var fps = (int)Math.Clamp(Math.Round((totalFrames - sampledFrames) / elapsed), 0, 60);
                // Example: 500,000 new bytes over 2 s gives 500,000 × 8 / 2 / 1000 = 2000 kbps.
                var kbps = (int)Math.Clamp(Math.Round((double)(totalBytes - sampledBytes) * 8 / elapsed / 1000), 0, 100_000);
                sampledAt = now;
                sampledFrames = totalFrames;
                sampledBytes = totalBytes;
                var sceneActivity = (SceneActivity)Volatile.Read(ref this.sceneActivity);
                return new(totalFrames, totalBytes, Volatile.Read(ref width),
                    Volatile.Read(ref height), Volatile.Read(ref captureLatencyMs),
                    Volatile.Read(ref encodeLatencyMs), Volatile.Read(ref sendLatencyMs),
                    fps, kbps, Interlocked.Read(ref staleFrames), Interlocked.Read(ref reconnectCount),
                    sceneActivity.ToString().ToUpperInvariant(),
                    Volatile.Read(ref sceneChangePercent),
                    Volatile.Read(ref targetBitrateKbps),
                    Volatile.Read(ref dirtyRegion),
                    Interlocked.Read(ref captureBoostCount),
                    Interlocked.Read(ref forcedKeyFrameCount));
            }
        }
    }

    private sealed record StreamTelemetrySnapshot(
        long Frames, long Bytes, int Width, int Height, int CaptureLatencyMs,
        int EncodeLatencyMs, int SendLatencyMs, int ActualFps, int BitrateKbps,
        long StaleFrames, long ReconnectCount, string SceneActivity,
        int SceneChangePercent, int TargetBitrateKbps, string? DirtyRegion,
        long CaptureBoostCount, long ForcedKeyFrameCount);

    private sealed class ResourceSampler
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct MemoryStatus
        {
            public uint Length, MemoryLoad;
            public ulong TotalPhysical, AvailablePhysical, TotalPageFile, AvailablePageFile;
            public ulong TotalVirtual, AvailableVirtual, AvailableExtendedVirtual;
        }
        [StructLayout(LayoutKind.Sequential)]
        private struct FileTime
        {
            public uint Low, High;
            /// <summary>
            /// Joins the two 32-bit halves of a FILETIME into one 64-bit count.
            /// </summary>
            public readonly ulong Value => ((ulong)High << 32) | Low;
        }
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetSystemTimes(out FileTime idleTime,
            out FileTime kernelTime, out FileTime userTime);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool GlobalMemoryStatusEx(ref MemoryStatus buffer);
        private readonly Process process = Process.GetCurrentProcess();
        private long sampledAt = Stopwatch.GetTimestamp();
        private TimeSpan processCpu = Process.GetCurrentProcess().TotalProcessorTime;
        private ulong idleTime, kernelTime, userTime;
        private long sentBytes = NetworkBytes(sent: true), receivedBytes = NetworkBytes(sent: false);
        public ResourceSampler() => TrySystemTimes(out idleTime, out kernelTime, out userTime);

        /// <summary>
        /// Each call reports rates since the previous call, or since construction for the first
        /// call, and then advances every baseline.
        /// </summary>
        public ResourceSnapshot Snapshot()
        {
            process.Refresh();
            var now = Stopwatch.GetTimestamp();
            var elapsed = Math.Max(0.001, Stopwatch.GetElapsedTime(sampledAt, now).TotalSeconds);
            var currentProcessCpu = process.TotalProcessorTime;
            // Process CPU time is divided across all cores. Example: 2 s of CPU in 1 s on 4 cores
            // gives 50 %.
            var agentCpu = Math.Clamp((currentProcessCpu - processCpu).TotalSeconds
                / elapsed / Environment.ProcessorCount * 100, 0, 100);
            var host = 0.0;
            if (TrySystemTimes(out var idle, out var kernel, out var user))
            {
                var idleDelta = idle - idleTime;
                // Kernel time from GetSystemTimes includes idle time, so busy time is kernel plus
                // user minus idle. Example: 1000 total and 700 idle gives 30 %.
                var total = kernel - kernelTime + user - userTime;
                // If the call fails, host CPU stays 0 and the old baselines are kept for the next
                // sample.
                host = total == 0 ? 0 : Math.Clamp((total - idleDelta) * 100.0 / total, 0, 100);
                idleTime = idle; kernelTime = kernel; userTime = user;
            }
            var sent = NetworkBytes(true);
            var received = NetworkBytes(false);
            // GlobalMemoryStatusEx needs Length set to the struct size before the call.
            var memoryStatus = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
            GlobalMemoryStatusEx(ref memoryStatus);
            var snapshot = new ResourceSnapshot(Math.Round(agentCpu, 1), Math.Round(host, 1),
                (int)Math.Clamp(process.WorkingSet64 / 1024 / 1024, 0, int.MaxValue), memoryStatus.MemoryLoad,
                Rate(sent - sentBytes, elapsed), Rate(received - receivedBytes, elapsed));
            sampledAt = now; processCpu = currentProcessCpu;
            sentBytes = sent; receivedBytes = received;
            return snapshot;
        }
        /// <summary>
        /// A negative delta, for example when an interface disappears between samples, is treated
        /// as 0 instead of a negative rate.
        /// </summary>
        private static int Rate(long bytes, double seconds) =>
            (int)Math.Clamp(Math.Round(Math.Max(0, bytes) * 8.0 / seconds / 1000), 0, 10_000_000);
        /// <summary>
        /// Only interfaces that are up and not loopback are summed. Any failure while enumerating
        /// counts as 0 bytes.
        /// </summary>
        private static long NetworkBytes(bool sent)
        {
            try
            {
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(item => item.OperationalStatus == OperationalStatus.Up
                        && item.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .Sum(item => sent ? item.GetIPv4Statistics().BytesSent
                        : item.GetIPv4Statistics().BytesReceived);
            }
            catch { return 0; }
        }
        private static bool TrySystemTimes(out ulong idle, out ulong kernel, out ulong user)
        {
            var result = GetSystemTimes(out var idleTime, out var kernelTime, out var userTime);
            idle = idleTime.Value; kernel = kernelTime.Value; user = userTime.Value;
            return result;
        }
    }

    private sealed record ResourceSnapshot(double AgentCpuPercent, double SystemCpuPercent,
        int AgentMemoryMb, uint SystemMemoryPercent, int NetworkSendKbps, int NetworkReceiveKbps);

    /// <summary>
    /// Polls the agent service for pending sessions and runs each one it accepts. Failures
    /// propagate: the caller reconnects after a pause.
    /// </summary>
    public static async Task RunAsync(bool development, CancellationToken token)
    {
        await using var pipe = await SessionPipe.ConnectAsync(PipeName, ServiceOwner, token);
        while (true)
        {
            var pending = await Call(pipe, new SessionRpcRequest("sessions.pending", null, null), token);
            var sessions = pending["sessions"]?.Deserialize<PendingRemoteSession[]>(WireJson) ?? [];
            foreach (var session in sessions.Where(item => item.Status == "PENDING"))
            {
                await HandleSessionAsync(pipe, session, development, token);
            }
            await Task.Delay(SessionPollInterval, token);
        }
    }

    /// <summary>
    /// One probe request on its own connection. The service's status is read from data.status of
    /// a 200 reply; a success reply without that property throws rather than giving null.
    /// </summary>
    public static async Task<(int ReplyStatus, string? ServiceStatus)> ProbeAsync()
    {
        await using var pipe = await SessionPipe.ConnectAsync(PipeName, ServiceOwner, CancellationToken.None);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        await SessionPipe.WriteAsync(pipe, new SessionRpcRequest("probe", null, null), timeout.Token);
        var reply = await SessionPipe.ReadAsync<SessionRpcReply>(pipe, timeout.Token);
        return reply.Status != 200 ? (reply.Status, null)
            : (reply.Status, JsonDocument.Parse(reply.Json).RootElement.GetProperty("data").GetProperty("status").GetString());
    }

    private static async Task HandleSessionAsync(NamedPipeClientStream pipe, PendingRemoteSession session,
        bool development, CancellationToken token)
    {
        // ATTENDED and VIEW_ONLY ask the local user and show the window; MANAGED_LAB asks nobody
        // and shows the tray icon. Only VIEW_ONLY takes no input.
        (bool Ask, bool Control, bool Unattended)? policy = session.PolicyMode switch
        {
            "ATTENDED" => (true, true, false),
            "VIEW_ONLY" => (true, false, false),
            "MANAGED_LAB" => (false, true, true),
            _ => null
        };
        if (policy is not { } mode || (mode.Ask && !await ConfirmAsync(session.Operator, token)))
        {
            await Call(pipe, new SessionRpcRequest("session.reject", session.SessionId, null), token);
            return;
        }
        var accepted = await Call(pipe, new SessionRpcRequest("session.accept", session.SessionId, null), token);
        var iceServers = ParseIce(accepted["ice_servers"] as JsonArray ?? []);
        var cameraDeviceId = accepted["camera_device_id"]?.GetValue<string>();
        await RunSessionAsync(pipe, session.SessionId, mode.Control, mode.Unattended, iceServers,
            cameraDeviceId, development, token);
    }

    private static async Task RunSessionAsync(NamedPipeClientStream pipe, Guid id, bool control,
        bool unattended, string[] iceServers, string? cameraDeviceId, bool development, CancellationToken token)
    {
        // The one stop for the session: the indicator, the operator, the service's state, a failed
        // peer and the caller's token all end here, and the first reason wins.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(token);
        string? reason = null;
        void Stop(string why)
        {
            Interlocked.CompareExchange(ref reason, why, null);
            try { stop.Cancel(); } catch (ObjectDisposedException) { }
        }

        EndpointIndicator indicator;
        try
        {
            indicator = new EndpointIndicator(id, control, () => Stop("local_user"), unattended);
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine($"Indikator sesi tidak dapat ditampilkan ({exception.GetType().Name}).");
            await Call(pipe, SessionEnd(id, "indicator_unavailable"), CancellationToken.None);
            return;
        }

        var metrics = new StreamMetrics();
        var sampler = new ResourceSampler();
        var resolution = new CpuResolutionController(VideoProfile, CpuConstrainedVideoProfile);
        using var captureBoost = new CaptureBoostSignal();
        var iceRestarts = new IceRestartCoordinator();
        // Native callbacks only queue their envelopes; the session loop owns the one pipe.
        var outbox = new ConcurrentQueue<JsonObject>();
        var lastInputAt = long.MinValue / 2;
        var streams = new List<Task>();
        bool Interactive() => Environment.TickCount64 - Volatile.Read(ref lastInputAt) < 1000;

        async Task RunStreamAsync(Func<Task> stream, Action<Exception> failed)
        {
            try { await stream(); }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
            catch (Exception exception) { failed(exception); }
        }

        var nativeDirectory = Path.Combine(AppContext.BaseDirectory, "native");
        MediaFoundationH264Encoder? encoder = null;
        MediaFoundationH264Encoder? cameraEncoder = null;
        RemoteInputSession? inputSession = null;
        LibDataChannelVideoPeer? peer = null;
        try
        {
            encoder = new MediaFoundationH264Encoder(nativeDirectory);
            cameraEncoder = cameraDeviceId is null ? null : new MediaFoundationH264Encoder(nativeDirectory);
            inputSession = control
                ? new RemoteInputSession(id, new SendInputRemoteInputSink(), requireAuthorization: true)
                : null;
            // Production sends through TURN relays only; development lets direct paths through.
            peer = new LibDataChannelVideoPeer(nativeDirectory, iceServers, sendVideoTrack: true,
                relayOnly: !development, inputSession, sendAudioTrack: true, sendCameraTrack: cameraEncoder is not null);
            peer.LocalDescription += description => outbox.Enqueue(Envelope(id, description.Type,
                new JsonObject { ["sdp"] = description.Sdp, ["type"] = description.Type }));
            peer.LocalCandidate += candidate => outbox.Enqueue(Envelope(id, "candidate",
                new JsonObject { ["candidate"] = candidate.Candidate, ["mid"] = candidate.Mid }));
            peer.KeyFrameRequested += encoder.RequestKeyFrame;
            peer.CameraKeyFrameRequested += () => cameraEncoder?.RequestKeyFrame();
            peer.InputAccepted += () =>
            {
                captureBoost.Request();
                metrics.RecordCaptureBoost();
                Volatile.Write(ref lastInputAt, Environment.TickCount64);
            };
            await peer.StartAsync(stop.Token);
            var wasAuthorized = false;
            var lastConnectedAt = Stopwatch.GetTimestamp();
            while (!stop.IsCancellationRequested)
            {
                await Task.Delay(SessionPollInterval, stop.Token);
                while (outbox.TryDequeue(out var envelope))
                    await Call(pipe, new SessionRpcRequest("signal.send", id, envelope), stop.Token);

                var received = await Call(pipe, new SessionRpcRequest("signal.receive", id, null), stop.Token);
                foreach (var message in received["messages"] as JsonArray ?? [])
                {
                    var payload = message?["payload"];
                    switch (message?["type"]?.GetValue<string>())
                    {
                        case "answer" or "offer":
                            await peer.SetRemoteDescriptionAsync(new WebRtcSessionDescription(
                                payload!["sdp"]!.GetValue<string>(), payload["type"]!.GetValue<string>()), stop.Token);
                            break;
                        case "candidate":
                            await peer.AddRemoteCandidateAsync(new WebRtcIceCandidate(
                                payload!["candidate"]!.GetValue<string>(), payload["mid"]!.GetValue<string>()), stop.Token);
                            break;
                        case "ice_restart" when Guid.TryParse(payload?["restart_id"]?.GetValue<string>(), out var restartId)
                                                && iceRestarts.TryBegin(restartId):
                            metrics.RecordReconnect();
                            await peer.StartAsync(stop.Token);
                            break;
                        case "end":
                            Stop("operator_ended");
                            break;
                    }
                }
                if (stop.IsCancellationRequested) break;

                var requested = Stopwatch.GetTimestamp();
                var state = (await Call(pipe, new SessionRpcRequest("session.state", id, null), stop.Token))
                    .Deserialize<AgentSessionState>(WireJson)!;
                var roundTrip = Stopwatch.GetElapsedTime(requested);
                if (state.Status != "ACTIVE") Stop("session_" + state.Status.ToLowerInvariant());
                else if (wasAuthorized && !state.Authorized) Stop("authorization_withdrawn");
                else if (AuthorizationLease.Remaining(state.LeaseSeconds, roundTrip) == TimeSpan.Zero) Stop("lease_expired");
                if (stop.IsCancellationRequested) break;
                if (state.Authorized) inputSession?.Authorize();
                wasAuthorized = state.Authorized;

                if (peer.State == "CONNECTED")
                {
                    lastConnectedAt = Stopwatch.GetTimestamp();
                    // Media starts once the peer is connected, so nothing is sent on closed tracks.
                    if (streams.Count == 0)
                    {
                        streams.Add(RunStreamAsync(() => StreamAsync(peer, encoder, metrics, captureBoost,
                            () => resolution.Current, Interactive, stop.Token), exception =>
                        {
                            Console.Error.WriteLine($"Screen stream failed ({exception.GetType().Name}): {exception.Message}");
                            Stop("stream_failed");
                        }));
                        streams.Add(StreamAudioAsync(peer, stop.Token));
                        if (cameraDeviceId is not null)
                            streams.Add(RunStreamAsync(() => StreamCameraAsync(peer, cameraEncoder!, cameraDeviceId, stop.Token),
                                LogCameraFailure));
                    }
                }
                if (PeerRecoveryPolicy.ShouldStop(peer.State, Stopwatch.GetElapsedTime(lastConnectedAt), PeerGrace))
                {
                    Stop("peer_" + peer.State.ToLowerInvariant());
                    break;
                }

                var resources = sampler.Snapshot();
                resolution.Observe(resources.AgentCpuPercent, resources.SystemCpuPercent);
                await Call(pipe, new SessionRpcRequest("signal.send", id, Envelope(id, "telemetry", new JsonObject
                {
                    ["stream"] = JsonSerializer.SerializeToNode(metrics.Snapshot(), WireJson),
                    ["resources"] = JsonSerializer.SerializeToNode(resources, WireJson),
                    ["connection_type"] = peer.ConnectionType,
                    ["state"] = peer.State
                })), stop.Token);
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Console.Error.WriteLine($"Sesi remote berhenti karena kesalahan ({exception.GetType().Name}): {exception.Message}");
            Stop("agent_error");
        }
        finally
        {
            Stop("agent_stopped");
            await Task.WhenAll(streams);
            if (peer is not null)
            {
                await peer.CloseAsync(CancellationToken.None);
                await peer.DisposeAsync();
            }
            inputSession?.End();
            if (encoder is not null) await encoder.DisposeAsync();
            if (cameraEncoder is not null) await cameraEncoder.DisposeAsync();
            indicator.Dispose();
        }
        // The finally block always records a reason, so one is set by now.
        await Call(pipe, SessionEnd(id, reason!), CancellationToken.None);
    }

    private static SessionRpcRequest SessionEnd(Guid id, string reason) =>
        new("session.end", id, new JsonObject { ["reason"] = reason });

    /// <summary>
    /// Any reply status outside 200–299 becomes an HttpRequestException that carries the broker's
    /// status code. A successful reply without a "data" member throws InvalidDataException, so
    /// callers never receive null.
    /// </summary>
    static async Task<JsonNode> Call(NamedPipeClientStream pipe, SessionRpcRequest request,
        CancellationToken token)
    {
        // Bound the broker call separately from upstream HTTP calls.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Cancelling the linked source stops both the write and the read. The whole call, request
        // plus reply, is held to six seconds, and cancelling the caller's token still ends it
        // sooner.
        timeout.CancelAfter(BrokerCallTimeout);
        await SessionPipe.WriteAsync(pipe, request, timeout.Token);
        var response = await SessionPipe.ReadAsync<SessionRpcReply>(pipe, timeout.Token);
        if (response.Status is < 200 or >= 300) throw new HttpRequestException(
            $"Session server rejected {request.Operation} with HTTP {response.Status}.", null,
            (HttpStatusCode)response.Status);
        return JsonNode.Parse(response.Json)?["data"] ?? throw new InvalidDataException("Invalid session response.");
    }

    /// <summary>
    /// Each envelope gets a fresh correlation id and a UTC round-trip timestamp.
    /// </summary>
    private static JsonObject Envelope(Guid id, string type, JsonObject payload) => new()
    {
        ["version"] = 1, ["type"] = type, ["session_id"] = id.ToString(), ["sender"] = "agent",
        ["sent_at"] = DateTimeOffset.UtcNow.ToString("O"), ["correlation_id"] = Guid.NewGuid().ToString(),
        ["payload"] = payload
    };

    /// <summary>
    /// "urls" may be an array or a single string. Credentials are added to the turn: and turns:
    /// URLs only when "username" is present, and then "credential" must also be present; other
    /// URLs pass unchanged.
    /// </summary>
    private static string[] ParseIce(JsonArray servers) => servers.SelectMany(server =>
        ((server?["urls"] as JsonArray)?.Select(value => value!.GetValue<string>())
        ?? [server!["urls"]!.GetValue<string>()])
        .Select(url => server!["username"] is null || url.Split(':')[0].ToLowerInvariant() is not ("turn" or "turns") ? url
            : NativeIceServerUri.AddCredentials(url,
                server["username"]!.GetValue<string>(), server["credential"]!.GetValue<string>()))).ToArray();

    /// <summary>
    /// Windows Forms needs its own STA thread with a message loop, so the dialog runs off the
    /// caller's thread. RunContinuationsAsynchronously keeps awaiting code off that UI thread.
    /// </summary>
    private static Task<bool> ConfirmAsync(string operatorName, CancellationToken token)
    {
        var result = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            using var form = new Form { Text = "Taltavel — Permintaan remote", Width = 460, Height = 210,
                TopMost = true, MinimizeBox = false };
            var label = new Label { Text = $"{operatorName} meminta akses layar, suara sistem, keyboard dan mouse.",
                Dock = DockStyle.Top, Height = 80 };
            var allow = new Button { Text = "Izinkan", Dock = DockStyle.Bottom };
            var deny = new Button { Text = "Tolak", Dock = DockStyle.Bottom };
            // The result is set to true before Close, so the later FormClosed handler's
            // TrySetResult(false) has no effect.
            allow.Click += (_, _) => { result.TrySetResult(true); form.Close(); };
            deny.Click += (_, _) => form.Close();
            // Closing by any route other than Allow counts as a refusal: Deny, the window's close
            // button, or the timer.
            form.FormClosed += (_, _) => result.TrySetResult(false);
            form.Controls.Add(label); form.Controls.Add(allow); form.Controls.Add(deny);
            // With no answer after 45 s the dialog closes itself, which resolves to false.
            using var timer = new System.Windows.Forms.Timer { Interval = 45_000, Enabled = true };
            timer.Tick += (_, _) => form.Close();
            Application.Run(form);
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA); thread.Start();
        // Cancelling the token ends only the wait. The dialog itself stays open until it is
        // closed.
        return result.Task.WaitAsync(token);
    }

    private static async Task StreamAsync(LibDataChannelVideoPeer peer,
        MediaFoundationH264Encoder encoder, StreamMetrics metrics,
        CaptureBoostSignal captureBoost,
        Func<StreamProfile> resolutionProfile, Func<bool> interactive,
        CancellationToken token)
    {
        await using var source = new GdiDesktopCaptureFrameSource(metrics.RecordCapture,
            captureBoost, resolutionProfile);
        var captureProfile = resolutionProfile();
        var encodingProfile = captureProfile;
        var adaptation = new AdaptiveBitrateController();
        var sceneDetector = new SceneChangeDetector();
        var sceneKeyFrames = new SceneKeyFrameController();
        var sceneActivity = SceneActivity.Unknown;
        var sceneChangePercent = 0.0;
        DirtyRegion? dirtyRegion = null;
        var lastAdaptation = DateTimeOffset.UtcNow;
        var staleFrameObserved = false;
        using var frameLifetime = CancellationTokenSource.CreateLinkedTokenSource(token);
        using var frames = new LatestFrameBuffer();
        // The capture loop runs separately and keeps only the latest frame, so a slow encoder
        // drops frames instead of queueing them.
        var capture = Task.Run(async () =>
        {
            Exception? failure = null;
            try
            {
                await foreach (var captured in source.CaptureAsync(captureProfile,
                                   frameLifetime.Token))
                    if (!await frames.PublishAsync(captured, frameLifetime.Token)) break;
            }
            catch (OperationCanceledException) when (frameLifetime.IsCancellationRequested) { }
            catch (Exception exception) { failure = exception; }
            finally { frames.Complete(failure); }
        }, CancellationToken.None);
        try
        {
            while (await frames.ReadAsync(token) is { } frame)
            {
                try
                {
                    var age = DateTimeOffset.UtcNow - frame.CapturedAt;
                    // Frames older than 250 ms are dropped and flagged, and the next adaptation
                    // step is told about them. The finally block still disposes the frame's native
                    // surface.
                    if (age > TimeSpan.FromMilliseconds(250))
                    {
                        staleFrameObserved = true;
                        metrics.RecordStaleFrame();
                        continue;
                    }
                    if (frame.NativeSurface is BgraFrameBuffer bgraFrame)
                    {
                        var sample = sceneDetector.Observe(bgraFrame);
                        sceneActivity = sample.Activity;
                        sceneChangePercent = sample.ChangedPercent;
                        dirtyRegion = sample.Region;
                        if (sceneKeyFrames.ShouldRequest(sample, frame.CapturedAt))
                        {
                            encoder.RequestKeyFrame();
                            metrics.RecordForcedKeyFrame();
                        }
                        // Typing or movement adjusts bitrate right away, without waiting for the
                        // once-per-second step. It passes zero encode time and no stale flag.
                        if (sceneActivity is SceneActivity.Moderate or SceneActivity.High)
                            encodingProfile = encodingProfile with
                            {
                                BitrateKbps = adaptation.Observe(0, false, false,
                                    sceneActivity)
                            };
                        metrics.RecordScene(sceneActivity, sample.ChangedPercent,
                            encodingProfile.BitrateKbps, sample.Region);
                    }
                    // The resolution profile is re-read on every frame, so size and rate follow
                    // load changes while the adapted bitrate is kept.
                    var limitedProfile = resolutionProfile();
                    encodingProfile = encodingProfile with
                    {
                        Width = limitedProfile.Width, Height = limitedProfile.Height,
                        FramesPerSecond = limitedProfile.FramesPerSecond
                    };
                    var encodeStarted = Stopwatch.GetTimestamp();
                    var encoded = await encoder.EncodeAsync(frame, encodingProfile, token);
                    var encodeMs = (int)Math.Max(0, Stopwatch.GetElapsedTime(encodeStarted).TotalMilliseconds);
                    metrics.RecordEncode(encodeMs);
                    // Full adaptation runs at most once per second and uses the latest encode
                    // time. The stale flag covers the whole interval and is cleared only here.
                    if (DateTimeOffset.UtcNow - lastAdaptation >= TimeSpan.FromSeconds(1))
                    {
                        encodingProfile = encodingProfile with
                        {
                            BitrateKbps = adaptation.Observe(encodeMs,
                                staleFrameObserved, interactive(), sceneActivity)
                        };
                        metrics.RecordScene(sceneActivity, sceneChangePercent,
                            encodingProfile.BitrateKbps, dirtyRegion);
                        staleFrameObserved = false;
                        lastAdaptation = DateTimeOffset.UtcNow;
                    }
                    // The encoder can return an empty payload. Nothing is sent, and the frame is
                    // not counted in frame or byte totals.
                    if (encoded.Payload.IsEmpty) continue;
                    var sendStarted = Stopwatch.GetTimestamp();
                    await peer.SendAsync(encoded, token);
                    metrics.RecordSend((int)Math.Max(0,
                        Stopwatch.GetElapsedTime(sendStarted).TotalMilliseconds));
                    metrics.RecordFrame(frame.Width, frame.Height, encoded.Payload.Length);
                }
                finally
                {
                    if (frame.NativeSurface is IDisposable disposable) disposable.Dispose();
                }
            }
        }
        finally
        {
            // Cancel first so capture stops producing, then complete the buffer so any pending
            // publish ends. Only after that is the capture task awaited.
            frameLifetime.Cancel();
            frames.Complete(null);
            // Cancellation of the capture task is expected here. Other failures propagate to the
            // caller.
            try { await capture; }
            catch (OperationCanceledException) when (frameLifetime.IsCancellationRequested) { }
        }
    }

    private static async Task StreamAudioAsync(LibDataChannelVideoPeer peer,
        CancellationToken token)
    {
        try
        {
            // Audio failure is logged and swallowed so video and input keep running.
            await using var source = new WasapiLoopbackOpusSource();
            await foreach (var audio in source.CaptureAsync(token))
                await peer.SendAudioAsync(audio, token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception exception)
        {
            Console.Error.WriteLine(
                $"System audio unavailable ({exception.GetType().Name}); video and input remain active.");
        }
    }

    private static async Task StreamCameraAsync(LibDataChannelVideoPeer peer,
        MediaFoundationH264Encoder encoder, string deviceId, CancellationToken token)
    {
        // The camera uses a fixed 640×360, 15 fps, 700 kbps profile, independent of screen
        // adaptation.
        var profile = new StreamProfile(640, 360, 15, 700);
        await using var source = new CameraFrameSource(deviceId);
        var firstFrameSent = false;
        await foreach (var frame in source.CaptureAsync(profile, token))
        {
            try
            {
                var encoded = await encoder.EncodeAsync(frame, profile, token);
                if (encoded.Payload.IsEmpty) continue;
                await peer.SendCameraAsync(encoded, token);
                // Only the first successfully sent camera frame is logged.
                if (!firstFrameSent)
                {
                    firstFrameSent = true;
                    LogCameraStatus($"First H.264 frame sent: {frame.Width}x{frame.Height}, keyframe={encoded.KeyFrame}, bytes={encoded.Payload.Length}.");
                }
            }
            finally
            {
                if (frame.NativeSurface is IDisposable disposable) disposable.Dispose();
            }
        }
    }

    private static void LogCameraFailure(Exception exception) =>
        LogCameraStatus($"Camera unavailable ({exception.GetType().Name}): {exception.Message}");

    private static void LogCameraStatus(string status)
    {
        // The line is written to stderr first, so it is visible even if the file write fails.
        var line = $"{DateTimeOffset.Now:O} {status}{Environment.NewLine}";
        Console.Error.Write(line);
        try
        {
            var directory = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "Taltavel", "Logs");
            Directory.CreateDirectory(directory);
            File.AppendAllText(Path.Combine(directory, "camera.log"), line);
        }
        catch { /* logging must never disturb the remote stream */ }
    }
}
