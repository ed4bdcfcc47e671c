namespace MouseSuite.Core.Actions;

/// <summary>
/// A parsed key sequence such as <c>Ctrl+Shift+S</c>: modifier keys held around one key, all as
/// Windows virtual-key codes.
/// </summary>
public sealed record KeySequence(IReadOnlyList<ushort> Modifiers, ushort Key)
{
    private static readonly Dictionary<string, ushort> ModifierKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Ctrl"] = 0x11,
        ["Control"] = 0x11,
        ["Shift"] = 0x10,
        ["Alt"] = 0x12,
        ["Win"] = 0x5B,
        ["Windows"] = 0x5B,
    };

    private static readonly Dictionary<string, ushort> NamedKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Backspace"] = 0x08,
        ["Tab"] = 0x09,
        ["Enter"] = 0x0D,
        ["Return"] = 0x0D,
        ["Esc"] = 0x1B,
        ["Escape"] = 0x1B,
        ["Space"] = 0x20,
        ["PageUp"] = 0x21,
        ["PageDown"] = 0x22,
        ["End"] = 0x23,
        ["Home"] = 0x24,
        ["Left"] = 0x25,
        ["Up"] = 0x26,
        ["Right"] = 0x27,
        ["Down"] = 0x28,
        ["PrintScreen"] = 0x2C,
        ["Insert"] = 0x2D,
        ["Delete"] = 0x2E,
        ["Del"] = 0x2E,
    };

    /// <summary>
    /// Parses <c>Modifier+...+Key</c>, ignoring case and space around each part: modifiers Ctrl,
    /// Shift, Alt, Win; the key a letter, a digit, F1..F24 or a named key such as Enter or Delete.
    /// </summary>
    public static bool TryParse(string? text, out KeySequence? sequence)
    {
        sequence = null;
        var parts = (text ?? string.Empty).Split('+').Select(part => part.Trim()).ToArray();
        if (parts.Any(part => part.Length == 0))
        {
            return false;
        }

        var modifiers = new List<ushort>();
        foreach (var part in parts[..^1])
        {
            if (!ModifierKeys.TryGetValue(part, out var modifier) || modifiers.Contains(modifier))
            {
                return false;
            }

            modifiers.Add(modifier);
        }

        if (!TryParseKey(parts[^1], out var key))
        {
            return false;
        }

        sequence = new KeySequence(modifiers, key);
        return true;
    }

    /// <summary>
    /// The strokes that type the sequence: modifiers down in order, the key down and up, modifiers
    /// up in reverse order.
    /// </summary>
    public IReadOnlyList<KeyStroke> ToKeyStrokes()
    {
        var strokes = Modifiers.Select(modifier => new KeyStroke(modifier, KeyUp: false)).ToList();
        strokes.Add(new KeyStroke(Key, KeyUp: false));
        strokes.Add(new KeyStroke(Key, KeyUp: true));
        strokes.AddRange(Modifiers.Reverse().Select(modifier => new KeyStroke(modifier, KeyUp: true)));
        return strokes;
    }

    private static bool TryParseKey(string part, out ushort key)
    {
        key = 0;
        if (part.Length == 1 && char.IsAsciiLetterOrDigit(part[0]))
        {
            // Virtual-key codes of letters and digits are their upper-case ASCII codes.
            key = char.ToUpperInvariant(part[0]);
            return true;
        }

        if (part.Length > 1 && (part[0] is 'F' or 'f') && int.TryParse(part[1..], out var function) && function is >= 1 and <= 24)
        {
            key = (ushort)(0x70 + function - 1);
            return true;
        }

        return NamedKeys.TryGetValue(part, out key);
    }
}

/// <summary>One key press or release, by virtual-key code.</summary>
public readonly record struct KeyStroke(ushort VirtualKey, bool KeyUp);
