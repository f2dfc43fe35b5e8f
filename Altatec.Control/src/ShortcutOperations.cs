/*
 * Maps slots 1 to 24 onto fixed function-key combinations, checks whether Windows will let a
 * combination be registered, and replays a combination as keystrokes through SendInput.
 * ShortcutDefinition.ForSlot is the single source of modifiers, key and label for both the check
 * and the sending.
 */
using System.Runtime.InteropServices;

namespace Altatec.Control;

public sealed record ShortcutDefinition(int Slot, uint Modifiers, uint VirtualKey, string Label)
{
    public static ShortcutDefinition ForSlot(int slot)
    {
        if (slot is < 1 or > 24) throw new ArgumentOutOfRangeException(nameof(slot));
        var index = slot - 1;
        // Slots 1 to 12 use Ctrl+Shift and slots 13 to 24 use Ctrl alone, both over F13 to F24.
        // Slot 1 gives F13 with modifiers 6 and virtual key 124, slot 13 gives Ctrl + F13, and
        // slot 24 gives Ctrl + F24 with key 135.
        var function = 13 + index % 12;
        var shift = slot <= 12;
        return new ShortcutDefinition(
            slot,
            shift ? 2u | 4u : 2u,
            112u + (uint)function - 1,
            shift ? $"Strg + Umschalt + F{function}" : $"Strg + F{function}");
    }
}

public sealed record ShortcutRegistration(
    string ActionId,
    string Name,
    int Slot,
    string Shortcut,
    bool Registered,
    string Message);

/// <summary>Fixed Ctrl/Ctrl+Shift function-key shortcuts: availability check and keystroke injection.</summary>
public static class RegisteredShortcut
{
    public static bool IsAvailable(int slot)
    {
        var definition = ShortcutDefinition.ForSlot(slot);
        // The hotkey is registered without a window under a temporary id and released at once, so
        // failure means another registration already holds the combination; 0x4000 suppresses
        // auto-repeat.
        if (!RegisterHotKey(0, 1000 + slot, definition.Modifiers | 0x4000u, definition.VirtualKey)) return false;
        UnregisterHotKey(0, 1000 + slot);
        return true;
    }

    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int key);
    [DllImport("user32.dll")] private static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint key);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(nint window, int id);
    [DllImport("user32.dll", SetLastError = true)] private static extern uint SendInput(uint count, Input[] input, int size);
    public static bool Send(ShortcutDefinition shortcut)
    {
        // Never inject while Shift, Ctrl, Alt or a Windows key is held down.
        if (new[] { 0x10, 0x11, 0x12, 0x5B, 0x5C }.Any(key => (GetAsyncKeyState(key) & 0x8000) != 0)) return false;
        var sequence = new List<ushort> { 0x11 };
        if ((shortcut.Modifiers & 4u) != 0) sequence.Add(0x10);
        sequence.Add((ushort)shortcut.VirtualKey);
        // Keys go down in the order Ctrl, Shift, function key and come up in reverse, each up
        // event flagged with 2.
        var keys = sequence.Select(key => Create(key, false))
            .Concat(sequence.AsEnumerable().Reverse().Select(key => Create(key, true)))
            .ToArray();
        return SendInput((uint)keys.Length, keys, Marshal.SizeOf<Input>()) == keys.Length;
    }

    private static Input Create(ushort key, bool up) => new Input {
        Type = 1u,
        Data = new InputUnion { Keyboard = new KeyboardInput { Key = key, Flags = up ? 2u : 0u } }
    };
    private struct Input { public uint Type; public InputUnion Data; }
    [StructLayout(LayoutKind.Explicit)] private struct InputUnion {
        [FieldOffset(0)] public KeyboardInput Keyboard;
        /// <summary>
        /// The mouse member sizes the union like the native one, so Marshal.SizeOf matches the
        /// INPUT size that SendInput requires.
        /// </summary>
        [FieldOffset(0)] public MouseInput Mouse;
    }
    private struct KeyboardInput { public ushort Key; public ushort Scan; public uint Flags; public uint Time; public nuint Extra; }
    private struct MouseInput { public int X; public int Y; public uint Data; public uint Flags; public uint Time; public nuint Extra; }
}
