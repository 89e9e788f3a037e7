using System.Drawing;
using System.Windows.Forms;

namespace MiroRix.Desktop;

/// <summary>
/// A small top-most window that tells the local user the camera is in use, shown for the
/// indicator's lifetime. Like EndpointIndicator it runs its own STA message loop.
/// </summary>
public sealed class CameraAccessIndicator : IDisposable
{
    private readonly Thread _thread;
    private readonly TaskCompletionSource<Form> _ready =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    public CameraAccessIndicator()
    {
        _thread = new Thread(Run) { IsBackground = true, Name = "Taltavel camera indicator" };
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
        // The camera must not run without the indicator, so a window that cannot be shown fails
        // the constructor.
        _ready.Task.WaitAsync(TimeSpan.FromSeconds(10)).GetAwaiter().GetResult();
    }

    private void Run()
    {
        try
        {
            using var form = new Form
            {
                Text = "Taltavel - Kamera",
                TopMost = true,
                ShowInTaskbar = true,
                ControlBox = false,
                FormBorderStyle = FormBorderStyle.FixedToolWindow,
                StartPosition = FormStartPosition.Manual,
                ClientSize = new Size(320, 64),
                BackColor = Color.White
            };
            var area = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 800, 600);
            form.Location = new Point(area.Right - form.Width - 16, area.Top + 16);
            form.Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Text = "Kamera sedang digunakan oleh sesi Taltavel."
            });
            form.Shown += (_, _) => _ready.TrySetResult(form);
            Application.Run(form);
        }
        catch (Exception exception)
        {
            _ready.TrySetException(exception);
        }
        finally
        {
            _ready.TrySetException(new InvalidOperationException("Camera indicator closed before becoming available."));
        }
    }

    public void Dispose()
    {
        if (_ready.Task.IsCompletedSuccessfully)
        {
            var form = _ready.Task.Result;
            try
            {
                if (!form.IsDisposed) form.BeginInvoke(new Action(form.Close));
            }
            catch (InvalidOperationException)
            {
                // The window is already gone.
            }
        }
        if (Thread.CurrentThread != _thread) _thread.Join(TimeSpan.FromSeconds(2));
    }
}
