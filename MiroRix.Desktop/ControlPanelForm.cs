using System.Drawing;
using System.Windows.Forms;
using MiroRix.Core.RemoteSessions;

namespace MiroRix.Desktop;

/// <summary>
/// The desktop helper's main window. Normally it shows the state of the agent service; the preview
/// walks a mock session through its states and contacts nothing.
/// </summary>
public sealed class ControlPanelForm : Form
{
    private readonly Label _status = new() { AutoSize = false, Location = new Point(18, 16), Size = new Size(404, 70) };
    private readonly Label _detail = new() { AutoSize = false, Location = new Point(18, 90), Size = new Size(404, 60) };
    private readonly FlowLayoutPanel _buttons = new() { Location = new Point(18, 156), Size = new Size(404, 44) };
    private readonly MockRemoteSession? _session;
    private long _sequence;

    public ControlPanelForm(bool preview)
    {
        Text = preview ? "Taltavel Client - Pratinjau" : "Taltavel Client";
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(440, 212);
        AutoScaleMode = AutoScaleMode.Dpi;
        BackColor = Color.White;
        Controls.AddRange([_status, _detail, _buttons]);

        if (preview)
        {
            // The mock session has a random id and expires five minutes after the window opens.
            _session = new MockRemoteSession(Guid.NewGuid().ToString(), DateTimeOffset.UtcNow.AddMinutes(5));
            foreach (var (action, text) in new[] { ("accept", "Terima"), ("reject", "Tolak"), ("connected", "Terhubung"), ("disconnect", "Putuskan") })
            {
                var button = new Button { Text = text, AutoSize = true };
                button.Click += (_, _) => Apply(action);
                _buttons.Controls.Add(button);
            }
            ShowSession(null);
        }
        else
        {
            var retry = new Button { Text = "Periksa lagi", AutoSize = true };
            retry.Click += async (_, _) => await RefreshServiceAsync(retry);
            _buttons.Controls.Add(retry);
            Shown += async (_, _) => await RefreshServiceAsync(retry);
        }
    }

    private void Apply(string action)
    {
        try
        {
            // The sequence is incremented before the call, so the first action sends 1 and a
            // rejected transition still uses up its number.
            _session!.Apply(action, ++_sequence, DateTimeOffset.UtcNow);
            ShowSession(null);
        }
        catch (InvalidOperationException exception)
        {
            // Only InvalidOperationException is shown as a rejected transition; any other
            // exception escapes the click handler.
            ShowSession($"Transisi ditolak: {exception.Message}");
        }
    }

    private void ShowSession(string? error)
    {
        _status.Text = $"Sesi mock: {_session!.SessionId}\nStatus: {_session.State}\n{_session.IndicatorText}";
        _detail.Text = error ?? "Pratinjau ini tidak mengambil layar dan tidak menerima input remote.";
        // Once the session is terminal every button is disabled, so no further action can be
        // applied.
        foreach (Control button in _buttons.Controls) button.Enabled = !_session.IsTerminal;
    }

    private async Task RefreshServiceAsync(Button retry)
    {
        // The button stays disabled while a probe runs, so clicks cannot start overlapping probes.
        // The finally block re-enables it even after a failure.
        retry.Enabled = false;
        _status.Text = "Memeriksa layanan agen...";
        _detail.Text = string.Empty;
        try
        {
            // The pipe is used off the UI thread so the window stays responsive while it waits.
            _status.Text = await Task.Run(ProbeServiceAsync);
        }
        catch (Exception exception)
        {
            _status.Text = "Layanan agen tidak dapat dihubungi.";
            _detail.Text = $"{exception.GetType().Name}: {exception.Message}";
        }
        finally
        {
            retry.Enabled = true;
        }
    }

    /// <summary>
    /// Asks the service the same way --ipc-probe does.
    /// </summary>
    private static async Task<string> ProbeServiceAsync()
    {
        var (replyStatus, status) = await RemoteDesktopRuntime.ProbeAsync();
        // Any reply status other than 200 is shown as a number; only 200 shows the service state.
        return replyStatus != 200 ? $"Layanan agen menjawab dengan status {replyStatus}." : $"Layanan agen: {status}";
    }
}
