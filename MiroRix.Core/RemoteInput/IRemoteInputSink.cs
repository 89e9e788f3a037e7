/*
 * Defines the input actions a remote peer can request and the sink that applies them;
 * RemoteInputEventType has one value for each of the sink's five methods.
 */
namespace MiroRix.Core.RemoteInput;

public enum RemoteButton
{
    Left,
    Right
}

public enum RemoteButtonAction
{
    Down,
    Up
}

public enum RemoteKeyAction
{
    Down,
    Up
}

public enum RemoteInputEventType
{
    PointerMove,
    PointerButton,
    Wheel,
    Key,
    ReleaseAll
}

public interface IRemoteInputSink
{
    void MovePointer(double x, double y);
    void SetButton(RemoteButton button, RemoteButtonAction action);
    void Wheel(int deltaX, int deltaY);
    void SetKey(string code, RemoteKeyAction action);
    void ReleaseAll();
}
