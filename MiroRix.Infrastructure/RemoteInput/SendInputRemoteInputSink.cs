using System.ComponentModel;
using System.Runtime.InteropServices;
using MiroRix.Core.RemoteInput;

namespace MiroRix.Infrastructure.RemoteInput;

/// <summary>
/// Replays validated remote input on the local desktop through user32 SendInput. It remembers what
/// it pressed so ReleaseAll can leave nothing stuck down.
/// </summary>
public sealed class SendInputRemoteInputSink : IRemoteInputSink
{
    private const uint InputMouse = 0;
    private const uint InputKeyboard = 1;
    private const uint MouseMove = 0x0001;
    private const uint MouseLeftDown = 0x0002;
    private const uint MouseLeftUp = 0x0004;
    private const uint MouseRightDown = 0x0008;
    private const uint MouseRightUp = 0x0010;
    private const uint MouseWheel = 0x0800;
    private const uint MouseHorizontalWheel = 0x1000;
    private const uint MouseVirtualDesk = 0x4000;
    private const uint MouseAbsolute = 0x8000;
    private const uint KeyExtended = 0x0001;
    private const uint KeyUp = 0x0002;

    /// <summary>
    /// Browser key codes to virtual keys; true marks keys that Windows sends as extended.
    /// </summary>
    private static readonly Dictionary<string, (ushort VirtualKey, bool Extended)> Keys = BuildKeys();
    private readonly HashSet<string> _pressedKeys = new(StringComparer.Ordinal);
    private readonly HashSet<RemoteButton> _pressedButtons = [];

    public void MovePointer(double x, double y)
    {
        // Absolute coordinates span 0..65535 across the whole virtual desktop, every monitor included.
        Send(Mouse((int)Math.Round(Math.Clamp(x, 0, 1) * 65535), (int)Math.Round(Math.Clamp(y, 0, 1) * 65535), 0,
            MouseMove | MouseAbsolute | MouseVirtualDesk));
    }

    public void SetButton(RemoteButton button, RemoteButtonAction action)
    {
        var down = action == RemoteButtonAction.Down;
        var flags = button == RemoteButton.Right
            ? down ? MouseRightDown : MouseRightUp
            : down ? MouseLeftDown : MouseLeftUp;
        Send(Mouse(0, 0, 0, flags));
        if (down) _pressedButtons.Add(button);
        else _pressedButtons.Remove(button);
    }

    public void Wheel(int deltaX, int deltaY)
    {
        // A browser's positive deltaY scrolls down, where a positive Windows wheel scrolls up.
        if (deltaY != 0) Send(Mouse(0, 0, -deltaY, MouseWheel));
        if (deltaX != 0) Send(Mouse(0, 0, deltaX, MouseHorizontalWheel));
    }

    public void SetKey(string code, RemoteKeyAction action)
    {
        if (!Keys.TryGetValue(code, out var key)) return;
        var down = action == RemoteKeyAction.Down;
        Send(Keyboard(key.VirtualKey, key.Extended, down));
        if (down) _pressedKeys.Add(code);
        else _pressedKeys.Remove(code);
    }

    public void ReleaseAll()
    {
        foreach (var code in _pressedKeys.ToArray())
        {
            SetKey(code, RemoteKeyAction.Up);
        }
        foreach (var button in _pressedButtons.ToArray())
        {
            SetButton(button, RemoteButtonAction.Up);
        }
    }

    private static Input Mouse(int x, int y, int data, uint flags) => new()
    {
        Type = InputMouse,
        Data = new InputUnion { Mouse = new MouseInput { X = x, Y = y, MouseData = unchecked((uint)data), Flags = flags } }
    };

    private static Input Keyboard(ushort virtualKey, bool extended, bool down) => new()
    {
        Type = InputKeyboard,
        Data = new InputUnion
        {
            Keyboard = new KeyboardInput
            {
                VirtualKey = virtualKey,
                // Some programs read scan codes rather than virtual keys.
                ScanCode = (ushort)MapVirtualKey(virtualKey, 0),
                Flags = (extended ? KeyExtended : 0) | (down ? 0 : KeyUp)
            }
        }
    };

    private static void Send(Input input)
    {
        var inputs = new[] { input };
        if (SendInput(1, inputs, Marshal.SizeOf<Input>()) != 1)
            throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    private static Dictionary<string, (ushort, bool)> BuildKeys()
    {
        var keys = new Dictionary<string, (ushort, bool)>(StringComparer.Ordinal)
        {
            ["Enter"] = (0x0D, false), ["Escape"] = (0x1B, false), ["Backspace"] = (0x08, false),
            ["Tab"] = (0x09, false), ["Space"] = (0x20, false),
            ["ArrowLeft"] = (0x25, true), ["ArrowUp"] = (0x26, true), ["ArrowRight"] = (0x27, true), ["ArrowDown"] = (0x28, true),
            ["Delete"] = (0x2E, true), ["Home"] = (0x24, true), ["End"] = (0x23, true),
            ["PageUp"] = (0x21, true), ["PageDown"] = (0x22, true), ["Insert"] = (0x2D, true),
            ["ShiftLeft"] = (0xA0, false), ["ShiftRight"] = (0xA1, false),
            ["ControlLeft"] = (0xA2, false), ["ControlRight"] = (0xA3, true),
            ["AltLeft"] = (0xA4, false), ["AltRight"] = (0xA5, true)
        };
        for (var c = 'A'; c <= 'Z'; c++) keys[$"Key{c}"] = (c, false);
        for (var digit = 0; digit <= 9; digit++) keys[$"Digit{digit}"] = ((ushort)('0' + digit), false);
        for (var function = 1; function <= 12; function++) keys[$"F{function}"] = ((ushort)(0x6F + function), false);
        return keys;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Input
    {
        public uint Type;
        public InputUnion Data;
    }

    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        [FieldOffset(0)] public MouseInput Mouse;
        [FieldOffset(0)] public KeyboardInput Keyboard;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput
    {
        public int X;
        public int Y;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardInput
    {
        public ushort VirtualKey;
        public ushort ScanCode;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, Input[] inputs, int size);

    [DllImport("user32.dll")]
    private static extern uint MapVirtualKey(uint code, uint mapType);
}
