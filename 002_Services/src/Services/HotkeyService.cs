using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using DraveRio.Native;

namespace DraveRio.Services;

/// <summary>System-wide shortcuts, one per language and tone.</summary>
internal sealed class HotkeyService : IDisposable
{
    public event Action<ShortcutSlot>? Pressed;

    private readonly HwndSource source;
    private readonly Dictionary<int, ShortcutSlot> registered = new();
    private IReadOnlyList<ShortcutSlot> slots = Array.Empty<ShortcutSlot>();
    private bool suspended;

    public nint Handle => source.Handle;

    /// <summary>Shortcuts the system refused because another app already holds them.</summary>
    public IReadOnlyList<ShortcutSlot> Failed { get; private set; } = Array.Empty<ShortcutSlot>();

    public HotkeyService()
    {
        // A message-only window dedicated to hotkeys, so it stays alive without a visible Window.
        source = new HwndSource(new HwndSourceParameters("DraveRioHotkeys")
        {
            ParentWindow = Win32.HWND_MESSAGE,
            WindowStyle = 0
        });
        source.AddHook(WndProc);
    }

    /// <summary>
    /// The slots are stored even while suspended, so Resume registers the latest set.
    /// </summary>
    public void Register(IReadOnlyList<ShortcutSlot> newSlots)
    {
        slots = newSlots;
        if (!suspended) Apply();
    }

    /// <summary>While the key is being changed in the panel, its old shortcut must not fire.</summary>
    public void Suspend()
    {
        suspended = true;
        UnregisterAll();
    }

    public void Resume()
    {
        suspended = false;
        Apply();
    }

    private void Apply()
    {
        UnregisterAll();
        var failing = new List<ShortcutSlot>();
        // Ids start at 1. They move past refused slots but not unusable ones, and WndProc maps an
        // id back through registered.
        var id = 1;
        foreach (var slot in slots)
        {
            if (!slot.Shortcut.IsUsable) continue;
            // MOD_NOREPEAT stops a held combination from firing again and again.
            if (Win32.RegisterHotKey(Handle, id, (uint)slot.Shortcut.Modifiers | Win32.MOD_NOREPEAT, slot.Shortcut.Key))
            {
                registered[id] = slot;
            }
            else
            {
                failing.Add(slot);
                Log.Error($"shortcut {slot.Shortcut.Display} ({slot.Language}, {slot.Tone}) is taken (error {Marshal.GetLastWin32Error()})");
            }
            id++;
        }
        // Replaced on every apply. While suspended, it keeps the list from the last apply.
        Failed = failing;
        Log.Info($"shortcuts: {registered.Count} registered, {failing.Count} taken");
    }

    private void UnregisterAll()
    {
        foreach (var id in registered.Keys) Win32.UnregisterHotKey(Handle, id);
        registered.Clear();
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // Ids not in registered, such as one unregistered a moment ago, are ignored and left
        // unhandled.
        if (msg == Win32.WM_HOTKEY && registered.TryGetValue(wParam.ToInt32(), out var slot))
        {
            handled = true;
            Pressed?.Invoke(slot);
        }
        return nint.Zero;
    }

    public void Dispose()
    {
        UnregisterAll();
        source.RemoveHook(WndProc);
        source.Dispose();
    }
}
