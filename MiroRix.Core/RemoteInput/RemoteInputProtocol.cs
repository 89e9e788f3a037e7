using System.Text.Json;

namespace MiroRix.Core.RemoteInput;

/// <summary>
/// Timestamp is converted from Unix milliseconds; Sequence is always positive once parsed.
/// </summary>
public sealed record RemoteInputEnvelope(Guid SessionId, long Sequence, DateTimeOffset ClientTimestamp, RemoteInputEvent Input);

public static class RemoteInputProtocol
{
    public const int Version = 1;
    public const int MaximumMessageBytes = 4096;
    public const int MaximumWheelDelta = 1200;
    /// <summary>
    /// Ordinal set of browser key codes; any code outside it rejects the whole message as
    /// INVALID_KEY.
    /// </summary>
    private static readonly HashSet<string> AllowedKeys = BuildAllowedKeys();

    /// <summary>
    /// Returns false with a stable error code rather than throwing; envelope is non-null only when
    /// true.
    /// </summary>
    public static bool TryParse(ReadOnlySpan<byte> message, out RemoteInputEnvelope? envelope, out string error)
    {
        envelope = null;
        error = "INVALID_MESSAGE";
        // Size is checked before parsing so oversized input never reaches the JSON reader.
        if (message.IsEmpty || message.Length > MaximumMessageBytes)
        {
            error = message.Length > MaximumMessageBytes ? "MESSAGE_TOO_LARGE" : "EMPTY_MESSAGE";
            return false;
        }

        try
        {
            // Depth is capped at 8 and comments or trailing commas are refused, so malformed or
            // deeply nested JSON fails as INVALID_MESSAGE.
            using var document = JsonDocument.Parse(message.ToArray(), new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = 8
            });
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            // A missing, non-integer or different version all report UNSUPPORTED_VERSION.
            if (!TryInt32(root, "version", out var version) || version != Version)
            {
                error = "UNSUPPORTED_VERSION";
                return false;
            }

            if (!TryString(root, "sessionId", out var rawSessionId) || !Guid.TryParse(rawSessionId, out var sessionId))
            {
                error = "INVALID_SESSION_ID";
                return false;
            }

            // Zero is rejected so a fresh session, whose last sequence starts at 0, can never
            // accept sequence 0.
            if (!TryInt64(root, "sequence", out var sequence) || sequence <= 0)
            {
                error = "INVALID_SEQUENCE";
                return false;
            }

            // Negative values are refused here; values past the DateTimeOffset range throw later
            // and become INVALID_TIMESTAMP below.
            if (!TryInt64(root, "clientTimestamp", out var clientMilliseconds) || clientMilliseconds < 0)
            {
                error = "INVALID_TIMESTAMP";
                return false;
            }

            if (!TryString(root, "type", out var rawType) || !root.TryGetProperty("payload", out var payload) || payload.ValueKind != JsonValueKind.Object)
            {
                error = "INVALID_EVENT";
                return false;
            }

            if (!TryParseEvent(rawType, payload, out var input, out error))
            {
                return false;
            }

            envelope = new RemoteInputEnvelope(
                sessionId,
                sequence,
                DateTimeOffset.FromUnixTimeMilliseconds(clientMilliseconds),
                input!);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
        catch (ArgumentOutOfRangeException)
        {
            error = "INVALID_TIMESTAMP";
            return false;
        }
    }

    private static bool TryParseEvent(string type, JsonElement payload, out RemoteInputEvent? input, out string error)
    {
        input = null;
        error = "INVALID_EVENT";
        switch (type)
        {
            case "pointer_move":
                // Coordinates are normalised 0..1 inclusive; NaN and infinity are refused
                // explicitly.
                if (!TryDouble(payload, "x", out var x) || !TryDouble(payload, "y", out var y) || !double.IsFinite(x) || !double.IsFinite(y) || x is < 0 or > 1 || y is < 0 or > 1)
                {
                    error = "INVALID_COORDINATES";
                    return false;
                }
                input = new RemoteInputEvent(RemoteInputEventType.PointerMove, x, y);
                return true;
            case "pointer_button":
                if (!TryString(payload, "button", out var button) || !TryString(payload, "action", out var action) ||
                    !TryButton(button, out var remoteButton) || !TryButtonAction(action, out var remoteAction))
                {
                    error = "INVALID_BUTTON";
                    return false;
                }
                input = new RemoteInputEvent(RemoteInputEventType.PointerButton, Button: remoteButton, ButtonAction: remoteAction);
                return true;
            case "wheel":
                // Cast to long before Math.Abs so int.MinValue does not overflow; each axis is
                // limited to ±1200.
                if (!TryInt32(payload, "deltaX", out var deltaX) || !TryInt32(payload, "deltaY", out var deltaY) ||
                    Math.Abs((long)deltaX) > MaximumWheelDelta || Math.Abs((long)deltaY) > MaximumWheelDelta)
                {
                    error = "INVALID_WHEEL_DELTA";
                    return false;
                }
                input = new RemoteInputEvent(RemoteInputEventType.Wheel, WheelDeltaX: deltaX, WheelDeltaY: deltaY);
                return true;
            case "key":
                if (!TryString(payload, "code", out var code) || !AllowedKeys.Contains(code) ||
                    !TryString(payload, "action", out var keyAction) || !TryKeyAction(keyAction, out var remoteKeyAction))
                {
                    error = "INVALID_KEY";
                    return false;
                }
                input = new RemoteInputEvent(RemoteInputEventType.Key, KeyCode: code, KeyAction: remoteKeyAction);
                return true;
            // Takes no payload fields, though the payload object must still be present.
            case "release_all":
                input = new RemoteInputEvent(RemoteInputEventType.ReleaseAll);
                return true;
            default:
                error = "UNSUPPORTED_EVENT";
                return false;
        }
    }

    /// <summary>
    /// Only the Delete key-down completes the chord; either Ctrl and either Alt already held
    /// qualify, so release of Delete still passes.
    /// </summary>
    public static bool IsCtrlAltDelete(IReadOnlySet<string> pressedKeys, RemoteInputEvent input)
    {
        return input.Type == RemoteInputEventType.Key && input.KeyAction == RemoteKeyAction.Down && input.KeyCode == "Delete" &&
               (pressedKeys.Contains("ControlLeft") || pressedKeys.Contains("ControlRight")) &&
               (pressedKeys.Contains("AltLeft") || pressedKeys.Contains("AltRight"));
    }

    /// <summary>
    /// Builds KeyA..KeyZ, Digit0..Digit9, F1..F12 and a fixed set of navigation and modifier codes;
    /// Meta keys are not included.
    /// </summary>
    private static HashSet<string> BuildAllowedKeys()
    {
        var keys = new HashSet<string>(StringComparer.Ordinal);
        for (var c = 'A'; c <= 'Z'; c++)
        {
            keys.Add($"Key{c}");
        }
        for (var digit = 0; digit <= 9; digit++)
        {
            keys.Add($"Digit{digit}");
        }
        foreach (var key in new[]
        {
            "Enter", "Escape", "Backspace", "Tab", "Space", "ArrowLeft", "ArrowRight", "ArrowUp", "ArrowDown",
            "Delete", "Home", "End", "PageUp", "PageDown", "Insert", "ShiftLeft", "ShiftRight",
            "ControlLeft", "ControlRight", "AltLeft", "AltRight"
        })
        {
            keys.Add(key);
        }
        for (var function = 1; function <= 12; function++)
        {
            keys.Add($"F{function}");
        }
        return keys;
    }

    private static bool TryString(JsonElement value, string name, out string result)
    {
        result = string.Empty;
        if (value.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.String)
        {
            result = property.GetString() ?? string.Empty;
            // Strings are accepted only when 1 to 64 characters long, so empty or long codes fail.
            return result.Length is > 0 and <= 64;
        }
        return false;
    }

    private static bool TryInt32(JsonElement value, string name, out int result)
    {
        result = 0;
        // Non-number kinds and numbers with fractions or out of Int32 range are rejected.
        return value.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.Number && property.TryGetInt32(out result);
    }

    private static bool TryInt64(JsonElement value, string name, out long result)
    {
        result = 0;
        return value.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.Number && property.TryGetInt64(out result);
    }

    private static bool TryDouble(JsonElement value, string name, out double result)
    {
        result = 0;
        return value.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.Number && property.TryGetDouble(out result);
    }

    private static bool TryButton(string value, out RemoteButton button)
    {
        // The out value defaults when invalid; callers must use the return value, not the button.
        button = value == "right" ? RemoteButton.Right : RemoteButton.Left;
        return value is "left" or "right";
    }

    private static bool TryButtonAction(string value, out RemoteButtonAction action)
    {
        action = value == "down" ? RemoteButtonAction.Down : RemoteButtonAction.Up;
        return value is "down" or "up";
    }

    private static bool TryKeyAction(string value, out RemoteKeyAction action)
    {
        action = value == "down" ? RemoteKeyAction.Down : RemoteKeyAction.Up;
        return value is "down" or "up";
    }
}
