using System.Drawing;
using System.Windows.Forms;

namespace MiroRix.Desktop;

public sealed class EndpointIndicator : IDisposable
{
    private readonly Action _stop;
    private readonly Thread _thread;
    private readonly TaskCompletionSource<Form> _ready =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private int _stopped;
    private int _disposed;

    public EndpointIndicator(
        Guid sessionId, bool control, Action stop, bool unattended = false)
    {
        _stop = stop;
        // A background thread does not keep the process alive; a process exit is handled by the
        // exit path described in Stop.
        _thread = new Thread(() => Run(sessionId, control, unattended))
        {
            IsBackground = true,
            Name = "Taltavel endpoint indicator"
        };
        // Windows Forms needs a single-threaded apartment thread with its own message loop.
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();

        // The indicator is not optional. If Windows cannot show it, the caller
        // must close the connection rather than run without local visibility.
        try
        {
            // Blocks the constructor for up to 10 seconds until the UI thread publishes its form.
            // A timeout or startup failure is rethrown here after the indicator is disposed, which
            // stops the session and makes a form that shows up late close itself, so no
            // connection runs without the indicator and no stale indicator stays.
            _ready.Task.WaitAsync(TimeSpan.FromSeconds(10)).GetAwaiter().GetResult();
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    private void Stop()
    {
        // The visible button and the process lifetime must share one authority.
        // If the process ends first, its exit handler stops the remote stream;
        // if the button is clicked first, the form closes and restores the app.
        if (Interlocked.Exchange(ref _stopped, 1) == 0)
        {
            _stop();
        }
    }

    /// <summary>
    /// Runs the window indicator twice, once stopping through the button and once through the
    /// title-bar close. Each pass checks that the stop callback fires exactly once, even after
    /// Dispose.
    /// </summary>
    public static void VerifyWindowLifecycle()
    {
        foreach (var useButton in new[] { true, false })
        {
            using var stopped = new ManualResetEventSlim();
            int stops = 0;
            using var indicator = new EndpointIndicator(
                Guid.NewGuid(), false, () =>
                {
                    Interlocked.Increment(ref stops);
                    stopped.Set();
                });
            var form = indicator._ready.Task.GetAwaiter().GetResult();
            form.Invoke((Action)(() =>
            {
                if (!form.Visible || !form.TopMost || !form.MinimizeBox || !form.ShowInTaskbar)
                {
                    throw new InvalidOperationException("Indicator visibility contract failed.");
                }

                // Minimizing is deliberately not termination.
                form.WindowState = FormWindowState.Minimized;
                // Processes the minimize messages before the stop count is checked, so a stop
                // triggered by minimizing would be seen.
                Application.DoEvents();
                if (Volatile.Read(ref stops) != 0)
                {
                    throw new InvalidOperationException(
                        "Minimizing the indicator must not terminate the session.");
                }

                form.WindowState = FormWindowState.Normal;
                if (useButton)
                {
                    var button = form.Controls.OfType<Button>().Single();
                    button.PerformClick();
                }
                else
                {
                    // The title-bar close button has the same termination contract
                    // as the explicit stop button.
                    form.Close();
                }
            }));
            if (!stopped.Wait(TimeSpan.FromSeconds(5)))
            {
                throw new InvalidOperationException("Local termination did not run.");
            }
            // Dispose calls Stop again; the interlocked flag must keep the count at one.
            indicator.Dispose(); // Must not create a second stop event.
            if (stops != 1)
            {
                throw new InvalidOperationException("Local termination was not idempotent.");
            }
        }
    }

    /// <summary>
    /// Checks that lab mode shows a tray icon with no menu and no visible form, and that closing it
    /// stops the session once.
    /// </summary>
    public static void VerifyTrayLifecycle()
    {
        // Automatic lab mode must not expose a visible local stop action. The
        // tray item is the only local owner and a clean service must retract it.
        using var stopped = new ManualResetEventSlim();
        int stops = 0;
        using var indicator = new EndpointIndicator(
            Guid.NewGuid(), true, () =>
            {
                Interlocked.Increment(ref stops);
                stopped.Set();
            }, true);
        var form = indicator._ready.Task.GetAwaiter().GetResult();
        form.Invoke((Action)(() =>
        {
            if (form.Visible || form.ShowInTaskbar
                || form.Tag is not NotifyIcon notify
                || !notify.Visible)
            {
                throw new InvalidOperationException("Tray indicator visibility contract failed.");
            }
            if (notify.Text != "Taltavel aktif")
            {
                throw new InvalidOperationException("Tray indicator text is not concise.");
            }
            if (notify.ContextMenuStrip is not null)
            {
                throw new InvalidOperationException("Managed lab tray must not expose local actions.");
            }
            form.Close();
        }));
        if (!stopped.Wait(TimeSpan.FromSeconds(5)))
        {
            throw new InvalidOperationException("Tray termination did not run.");
        }
        indicator.Dispose();
        if (stops != 1)
        {
            throw new InvalidOperationException("Tray termination was not idempotent.");
        }
    }

    private void Run(Guid sessionId, bool control, bool unattended)
    {
        try
        {
            if (unattended)
            {
                RunTray(sessionId, control);
            }
            else
            {
                RunWindow(sessionId, control);
            }
        }
        catch (Exception ex)
        {
            _ready.TrySetException(ex);
        }
        finally
        {
            // Runs after both normal exit and failure. If the form was never published, waiters
            // get a failure instead of hanging; once a result or exception is set, this call does
            // nothing.
            _ready.TrySetException(
                new InvalidOperationException(
                    "Endpoint indicator closed before becoming available."));
            // Any exit from the message loop ends the session. Stop runs the callback at most
            // once, so repeating it after FormClosing is harmless.
            Stop();
        }
    }

    private void RunTray(Guid sessionId, bool control)
    {
        using var form = new Form
        {
            Text = "Taltavel - Sesi remote",
            ShowInTaskbar = false,
            FormBorderStyle = FormBorderStyle.None,
            StartPosition = FormStartPosition.Manual,
            Location = new Point(-32000, -32000),
            ClientSize = new Size(1, 1),
            Opacity = 0
        };
        using var notify = new NotifyIcon
        {
            Icon = SystemIcons.Shield, Text = "Taltavel aktif", Visible = true
        };
        form.Tag = notify;
        // Closing by any route goes through the same single stop authority as the window mode.
        form.FormClosing += (_, _) => Stop();
        form.Shown += (_, _) =>
        {
            // The tray form exists only to host the message loop and the icon, so it is hidden
            // before it is published. The self-check expects Visible to be false.
            form.Hide();
            // Dispose may have run while the form was starting. Closing here keeps a form that is
            // already being disposed from being published as ready.
            if (Volatile.Read(ref _disposed) != 0) { form.Close(); return; }
            _ready.TrySetResult(form);
        };
        Application.Run(form);
        // Hides the icon right away when the loop ends, so no stale tray icon is left behind.
        notify.Visible = false;
    }

    private void RunWindow(Guid sessionId, bool control)
    {
        using var form = new Form
        {
            Text = "Taltavel - Sesi remote",
            TopMost = true,
            ShowInTaskbar = true,
            FormBorderStyle = FormBorderStyle.FixedSingle,
            MaximizeBox = false,
            MinimizeBox = true,
            StartPosition = FormStartPosition.CenterScreen,
            ClientSize = new Size(440, 180),
            AutoScaleMode = AutoScaleMode.Dpi,
            BackColor = Color.White
        };
        var label = new Label
        {
            AutoSize = false,
            Location = new Point(18, 16),
            Size = new Size(404, 85),
            Text =
                (control
                    ? "Layar, suara sistem, keyboard, dan mouse dibagikan."
                    : "Layar dan suara sistem dibagikan (hanya lihat).") +
                $"\nSesi remote siap / berlangsung.\nSesi: {sessionId}"
        };
        var stop = new Button
        {
            Text = "Putuskan sesi sekarang",
            Location = new Point(18, 112),
            Size = new Size(404, 46),
            BackColor = Color.Firebrick,
            ForeColor = Color.White,
            UseVisualStyleBackColor = false,
            AccessibleName = "Putuskan sesi remote",
            TabIndex = 0
        };
        // Stop runs before Close so termination does not depend on the close event. FormClosing
        // then calls Stop again, and that second call does nothing.
        stop.Click += (_, _) => { Stop(); form.Close(); };
        form.Controls.Add(label);
        form.Controls.Add(stop);
        form.FormClosing += (_, _) => Stop();
        form.Shown += (_, _) =>
        {
            // Same rule as the tray form: a disposed indicator never publishes its window.
            if (Volatile.Read(ref _disposed) != 0) { form.Close(); return; }
            _ready.TrySetResult(form);
        };
        Application.Run(form);
    }
    public void Dispose()
    {
        // Only the first Dispose proceeds; later calls, including the one from a using block after
        // an explicit Dispose, return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) { return; }
        // If disposal starts before the UI is ready, it still owns shutdown.
        // Otherwise a just-completed ready path could erase the only lifecycle
        // authority and leave an invisible runner after its allocation closes.
        Stop();
        // A form exists only if startup succeeded. If Dispose comes first, the Shown handlers see
        // _disposed and close the form themselves.
        if (_ready.Task.IsCompletedSuccessfully)
        {
            var form = _ready.Task.Result;
            try
            {
                if (!form.IsDisposed)
                {
                    // The form belongs to the STA thread, so it is closed through its message
                    // loop. This throws InvalidOperationException if the handle is already gone.
                    form.BeginInvoke(new Action(form.Close));
                }
            }
            catch (InvalidOperationException)
            {
                // The indicator produced its own terminal event and closed.
            }
        }
        // Joining its own thread would deadlock when Dispose runs from a UI callback. The
        // two-second bound keeps shutdown from hanging on a stuck loop.
        if (Thread.CurrentThread != _thread)
        {
            _thread.Join(TimeSpan.FromSeconds(2));
        }
    }
}
