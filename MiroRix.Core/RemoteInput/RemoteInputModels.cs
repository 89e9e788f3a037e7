namespace MiroRix.Core.RemoteInput;

/// <summary>
/// A validated remote-control event. Only semantic controls allowed by the Web protocol are represented;
/// raw UI Automation patterns, clipboard access and arbitrary operating-system commands are not expressible.
/// </summary>
public sealed record RemoteInputEvent(RemoteInputEventType Type, double X = 0, double Y = 0, RemoteButton Button = RemoteButton.Left,
    RemoteButtonAction ButtonAction = RemoteButtonAction.Up, int WheelDeltaX = 0, int WheelDeltaY = 0,
    string KeyCode = "", RemoteKeyAction KeyAction = RemoteKeyAction.Up);
