using System;
using System.Windows;
using System.Windows.Controls;
using DraveRio.Core;
using DraveRio.Services;

namespace DraveRio.UI;

/// <summary>Button for recording a shortcut: click it, press the combination you want, done.</summary>
internal sealed class ShortcutBox : Button
{
    public Shortcut Value { get; private set; }
    public event Action<Shortcut>? Recorded;

    private readonly KeyCaps caps = new();
    private readonly TextBlock prompt = new()
    {
        Text = "Press the new shortcut…",
        Opacity = 0.75,
        Visibility = Visibility.Collapsed
    };
    private bool recording;

    public ShortcutBox(Shortcut value)
    {
        Value = value;
        MinWidth = 190;
        Padding = new Thickness(10, 6, 10, 6);
        HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left;
        Content = new Grid { Children = { caps, prompt } };
        caps.Shortcut = value;
        ToolTip = "Click, then press the shortcut you want";

        Click += (_, _) => StartRecording();
        LostKeyboardFocus += (_, _) => StopRecording();
    }

    public void SetShortcut(Shortcut value)
    {
        Value = value;
        caps.Shortcut = value;
    }

    private void StartRecording()
    {
        if (recording) return;
        recording = true;
        caps.Visibility = Visibility.Collapsed;
        prompt.Visibility = Visibility.Visible;
        AppServices.Current.Hotkeys.Suspend();
        Focus();
    }

    private void StopRecording()
    {
        if (!recording) return;
        recording = false;
        caps.Visibility = Visibility.Visible;
        prompt.Visibility = Visibility.Collapsed;
        AppServices.Current.Hotkeys.Resume();
    }

    protected override void OnPreviewKeyDown(System.Windows.Input.KeyEventArgs e)
    {
        if (!recording) { base.OnPreviewKeyDown(e); return; }
        e.Handled = true;

        var key = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key; // Alt combinations
        if (key == System.Windows.Input.Key.Escape) { StopRecording(); return; }

        // Modifiers alone aren't a shortcut yet: wait for the key.
        if (key is System.Windows.Input.Key.None or System.Windows.Input.Key.LeftCtrl or System.Windows.Input.Key.RightCtrl
            or System.Windows.Input.Key.LeftAlt or System.Windows.Input.Key.RightAlt
            or System.Windows.Input.Key.LeftShift or System.Windows.Input.Key.RightShift
            or System.Windows.Input.Key.LWin or System.Windows.Input.Key.RWin)
            return;

        var modifiers = Mods.None;
        var pressed = System.Windows.Input.Keyboard.Modifiers;
        if (pressed.HasFlag(System.Windows.Input.ModifierKeys.Windows)) modifiers |= Mods.Win;
        if (pressed.HasFlag(System.Windows.Input.ModifierKeys.Control)) modifiers |= Mods.Ctrl;
        if (pressed.HasFlag(System.Windows.Input.ModifierKeys.Alt)) modifiers |= Mods.Alt;
        if (pressed.HasFlag(System.Windows.Input.ModifierKeys.Shift)) modifiers |= Mods.Shift;

        var shortcut = new Shortcut(modifiers, (uint)System.Windows.Input.KeyInterop.VirtualKeyFromKey(key));
        if (!shortcut.IsUsable)
        {
            prompt.Text = "Use Win, Ctrl or Alt with a key";
            return;
        }

        // With Win or Alt held, masking keeps their release from opening the Start menu or a menu bar.
        if (modifiers.HasFlag(Mods.Win) || modifiers.HasFlag(Mods.Alt))
            KeyboardInput.Mask();

        prompt.Text = "Press the new shortcut…";
        SetShortcut(shortcut);
        StopRecording();
        Recorded?.Invoke(shortcut);
    }
}
