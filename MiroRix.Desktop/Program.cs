/*
 * Picks one mode from the command-line arguments: with none it opens the control panel form, and
 * each recognised flag runs its own branch, either a long-running loop or a one-shot check that
 * returns an exit code. The --watchdog branch relaunches this same executable with --connect and
 * restarts it whenever it exits, while --connect keeps calling the remote desktop runtime in a
 * retry loop. The self-test and probe branches exercise screen capture, camera encoding, the media
 * probe and the IPC link, and the probes return 2 when they fail.
 */
using System.Diagnostics;
using System.Text.Json;
using MiroRix.Core.Media;
using MiroRix.Infrastructure.Media;

namespace MiroRix.Desktop;

internal static class Program
{
    /// <summary>
    /// Created once and reused for the single JSON dump in the --probe branch.
    /// </summary>
    private static readonly JsonSerializerOptions IndentedJson = new() { WriteIndented = true };

    [STAThread]
    public static async Task<int> Main(string[] args)
    {
        // The attribute is not honoured on an async entry point, so the thread is made STA here;
        // the forms and OLE need it, and it holds until the first await as the attribute would.
        Thread.CurrentThread.SetApartmentState(ApartmentState.Unknown);
        Thread.CurrentThread.SetApartmentState(ApartmentState.STA);
        if (args.Length == 0)
        {
            ApplicationConfiguration.Initialize();
            // The form gets false here and true for --ui-preview; that flag is the only difference
            // between the two windowed modes.
            Application.Run(new ControlPanelForm(false));
            return 0;
        }
        if (args.Length == 1 && string.Equals(args[0], "--ui-preview", StringComparison.Ordinal))
        {
            ApplicationConfiguration.Initialize();
            Application.Run(new ControlPanelForm(true));
            return 0;
        }
        // The or belongs to the pattern, as in args[0] is ("--connect" or "--connect-development"),
        // so both spellings are matched against args[0] only after the length check.
        if (args.Length == 1 && args[0] is "--connect" or "--connect-development")
        {
            bool development = args[0] == "--connect-development";
            // Never exits: the runtime is called again two seconds after it returns or fails, and
            // only an OperationCanceledException escapes the filter and ends Main.
            while (true)
            {
                try
                {
                    await RemoteDesktopRuntime.RunAsync(development, CancellationToken.None);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    Console.Error.WriteLine("Desktop Helper menunggu koneksi ulang (" + ex.GetType().Name + ").");
                }
                await Task.Delay(TimeSpan.FromSeconds(2));
            }
        }
        if (args.Length == 1 && string.Equals(args[0], "--watchdog", StringComparison.Ordinal))
        {
            // The named mutex keeps one watchdog per session; a second instance sees first ==
            // false and exits at once with code 0.
            using var instance = new Mutex(true, "Local\\TaltavelDesktopWatchdog", out bool first);
            if (!first) return 0;
            // Another process can set this named manual-reset event to stop the watchdog, and it
            // stays set once signalled, so every later WaitOne(0) check sees it.
            using var shutdown = new EventWaitHandle(false, EventResetMode.ManualReset, "Local\\TaltavelDesktopWatchdogShutdown");
            while (!shutdown.WaitOne(0))
            {
                Process? helper = null;
                try
                {
                    helper = Process.Start(new ProcessStartInfo(Environment.ProcessPath!, "--connect")
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true
                    }) ?? throw new InvalidOperationException("Desktop Helper gagal dimulai.");
                    // Polls in 500 ms slices so a shutdown signal is noticed within about half a
                    // second even while the helper keeps running.
                    while (!helper.WaitForExit(500) && !shutdown.WaitOne(0)) { }
                    if (shutdown.WaitOne(0) && !helper.HasExited)
                    {
                        // Kills the whole tree so no child of the helper outlives the watchdog,
                        // then waits at most five seconds for it to exit.
                        helper.Kill(entireProcessTree: true);
                        helper.WaitForExit(5000);
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    Console.Error.WriteLine("Watchdog menunggu pemulihan Desktop Helper (" + ex.GetType().Name + ").");
                }
                finally { helper?.Dispose(); }
                // The two-second pause before a relaunch ends early if shutdown is signalled, and
                // the loop condition then stops the loop.
                shutdown.WaitOne(TimeSpan.FromSeconds(2));
            }
            return 0;
        }
        if (args.Length == 1 && string.Equals(args[0], "--indicator-self-test", StringComparison.Ordinal))
        {
            EndpointIndicator.VerifyWindowLifecycle();
            EndpointIndicator.VerifyTrayLifecycle();
            // PASS is printed only if both verification calls return without throwing.
            Console.WriteLine("PASS: confirmation window retains local disconnect; managed unattended tray exposes no click actions and teardown remains idempotent. No capture/input.");
            return 0;
        }
        if (args.Length == 1 && string.Equals(args[0], "--indicator-preview", StringComparison.Ordinal))
        {
            using var exited = new ManualResetEventSlim();
            using var preview = new EndpointIndicator(Guid.NewGuid(), false, exited.Set, false);
            Console.WriteLine("Preview indikator saja. Tidak ada capture atau input remote.");
            // Blocks until the indicator invokes exited.Set, which was passed in as its callback.
            exited.Wait();
            return 0;
        }
        if (args.Length == 1 && string.Equals(args[0], "--capture-self-test", StringComparison.Ordinal))
        {
            using var captureTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            await using IScreenFrameSource source = new GdiDesktopCaptureFrameSource();
            int frames = 0;
            await foreach (CapturedFrame frame in source.CaptureAsync(new StreamProfile(1280, 720, 15, 2500), captureTimeout.Token))
            {
                // Requires a tightly packed BGRA buffer: at 1280x720 the stride must be 5120 and
                // the pixel array 5120 * 720 = 3,686,400 bytes.
                if (frame.NativeSurface is not BgraFrameBuffer buffer ||
                    frame.Width <= 0 || frame.Height <= 0 || buffer.Stride != frame.Width * 4 ||
                    buffer.Pixels.Length != buffer.Stride * frame.Height)
                    throw new InvalidDataException("Borderless capture returned an invalid BGRA frame.");
                if (++frames == 3) break;
            }
            // Catches a stream that ends before the third frame within the eight-second window.
            if (frames != 3) throw new InvalidOperationException("Borderless capture did not return three frames.");
            Console.WriteLine("PASS: borderless GDI capture returned three valid BGRA frames. No frame was saved or transmitted.");
            return 0;
        }
        if (args.Length == 1 && string.Equals(args[0], "--camera-self-test", StringComparison.Ordinal))
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var profile = new StreamProfile(640, 360, 15, 700);
            string nativeDirectory = Path.Combine(AppContext.BaseDirectory, "native");
            await using CameraFrameSource source = new();
            await using MediaFoundationH264Encoder encoder = new(nativeDirectory);
            // The indicator is created before the first frame is captured and is disposed only
            // when the branch ends.
            using var indicator = new CameraAccessIndicator();
            int frames = 0;
            int encodedFrames = 0;
            await foreach (CapturedFrame frame in source.CaptureAsync(profile, timeout.Token))
            {
                try
                {
                    if (frame.Width <= 0 || frame.Height <= 0 || frame.NativeSurface is not WindowsCapturedSurface)
                        throw new InvalidDataException("Camera returned an invalid Direct3D frame.");
                    EncodedVideoFrame encoded = await encoder.EncodeAsync(frame, profile, timeout.Token);
                    // Frames with an empty payload still count toward the ten, but at least one
                    // non-empty payload is needed to pass.
                    if (!encoded.Payload.IsEmpty) encodedFrames++;
                    if (++frames == 10) break;
                }
                finally { (frame.NativeSurface as IDisposable)?.Dispose(); }
            }
            if (frames != 10 || encodedFrames == 0)
                throw new InvalidOperationException("Camera did not produce an encoded H.264 frame.");
            Console.WriteLine("PASS: camera produced valid H.264 frames with a visible local indicator. No frame was saved or transmitted.");
            return 0;
        }
        if (args.Length == 1 && string.Equals(args[0], "--probe", StringComparison.Ordinal))
        {
            MediaProbeResult result = new WindowsMediaCapabilityProbe().Probe();
            Console.WriteLine(JsonSerializer.Serialize(result, IndentedJson));
            // Any decision code other than this exact string gives exit code 2, though the full
            // result is printed either way.
            return result.DecisionCode == "WINDOWS_CAPTURE_MEDIA_FOUNDATION_CANDIDATE" ? 0 : 2;
        }
        if (args.Length == 1 && string.Equals(args[0], "--ipc-probe", StringComparison.Ordinal))
        {
            var (replyStatus, status) = await RemoteDesktopRuntime.ProbeAsync();
            // A non-200 reply returns 2 without printing anything.
            if (replyStatus != 200)
                return 2;
            Console.WriteLine("IPC service: " + status);
            return status == "ready" ? 0 : 2;
        }
        if (args.Length == 2 && string.Equals(args[0], "--mock-session", StringComparison.Ordinal))
        {
            // The argument is only echoed after it parses as a GUID.
            if (!Guid.TryParse(args[1], out _))
            {
                Console.Error.WriteLine("Session ID must be a UUID.");
                return 2;
            }
            Console.WriteLine("TALTAVEL REMOTE SESSION REQUEST");
            Console.WriteLine("Session: " + args[1]);
            Console.WriteLine("Persetujuan pengguna diperlukan. Prototype ini tidak mengambil layar dan tidak menerima input remote.");
            return 0;
        }

        // Unrecognised arguments only show a warning box; the exit code stays 0.
        MessageBox.Show("Argumen Taltavel Client tidak dikenali.", "Taltavel Client", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return 0;
    }
}
