using System;
using System.Threading.Tasks;
using DraveRio.Core;
using DraveRio.UI;

namespace DraveRio.Services;

/// <summary>The rewrite itself: copies the selection in the app in front, has the server rewrite it,
/// and pastes the result back, keeping the user's clipboard as it was.</summary>
internal sealed class RewriteController
{
    private readonly AppServices app;
    private bool running;

    public RewriteController(AppServices app) => this.app = app;

    /// <summary>This device has no plan: the trial or renewal offer.</summary>
    public event Action? SubscriptionNeeded;

    /// <summary>Today's words are used up.</summary>
    public event Action? LimitReached;

    /// <summary>The server refused the licence key, with its message.</summary>
    public event Action<string>? LicenseProblem;

    /// <summary>The last rewritten text, for the tray's "Copy Last Rewrite".</summary>
    public string? LastResult { get; private set; }

    /// <summary>Starts one rewrite; a press while one runs is ignored.</summary>
    public async void Trigger(ShortcutSlot slot)
    {
        if (running) return;
        if (!app.Usage.CanRewrite)
        {
            LimitReached?.Invoke();
            return;
        }

        running = true;
        var owner = app.Hotkeys.Handle;
        ClipboardSnapshot? saved = null;
        try
        {
            if (slot.Shortcut.Modifiers.HasFlag(Mods.Win) || slot.Shortcut.Modifiers.HasFlag(Mods.Alt))
                KeyboardInput.Mask();
            await KeyboardInput.WaitForModifiersReleasedAsync(TimeSpan.FromSeconds(2));

            saved = ClipboardService.Capture(owner);
            var text = await CopySelectionAsync(owner);
            if (string.IsNullOrWhiteSpace(text))
            {
                app.Hud.Present("Nothing is selected. Select some text, then press the shortcut again.", HudStyle.Info);
                return;
            }

            app.Hud.Present("Rewriting...", HudStyle.Working);
            var result = await app.Api.ImproveAsync(new CompletionRequest(
                app.License.DeviceId, app.Settings.Provider, app.Settings.ModelId, slot.Language, app.Settings.Style,
                slot.Tone, text, app.License.Key, app.Settings.CustomInstructions));

            var rewritten = TextPolish.CapitalizeStart(result.Text);
            if (app.Settings.NoDashes) rewritten = TextPolish.RemoveDashes(rewritten);
            app.Usage.Record(UsageTracker.CountWords(text), result.Usage);
            if (result.PlanType is { } plan) app.License.ApplyServerPlan(plan);
            LastResult = rewritten;

            ClipboardService.WriteText(owner, rewritten);
            KeyboardInput.Paste();
            await Task.Delay(400); // the app in front reads the clipboard after the keystroke
            app.Hud.Hide();
            Log.Info($"rewrite done ({slot.Language}, {slot.Tone})");
        }
        catch (RewriteException e)
        {
            Log.Error($"rewrite failed ({e.Kind}): {e.Message}");
            app.Hud.Hide();
            switch (e.Kind)
            {
                case RewriteErrorKind.LimitReached:
                    if (e.Usage is { } usage) app.Usage.UpdateFromServer(usage);
                    LimitReached?.Invoke();
                    break;
                case RewriteErrorKind.SubscriptionRequired:
                    app.License.ApplyServerPlan("none"); // the server's word: this device has no plan
                    SubscriptionNeeded?.Invoke();
                    break;
                case RewriteErrorKind.LicenseRejected:
                    LicenseProblem?.Invoke(e.Message);
                    break;
                default:
                    app.Hud.Present(e.Message, HudStyle.Warning);
                    break;
            }
        }
        catch (Exception e)
        {
            Log.Error("rewrite", e);
            app.Hud.Hide();
        }
        finally
        {
            if (saved is not null) ClipboardService.Restore(owner, saved);
            running = false;
        }
    }

    public void CopyLastResult()
    {
        if (LastResult is not null && ClipboardService.WriteText(app.Hotkeys.Handle, LastResult))
            app.Hud.Present("Copied the last rewrite", HudStyle.Success);
    }

    /// <summary>Copy, then wait briefly for the clipboard to change: no change, or no text, means nothing was selected.</summary>
    private static async Task<string?> CopySelectionAsync(nint owner)
    {
        var before = ClipboardService.Sequence;
        KeyboardInput.Copy();
        for (var i = 0; i < 40 && ClipboardService.Sequence == before; i++) await Task.Delay(15);
        return ClipboardService.Sequence == before ? null : ClipboardService.ReadText(owner);
    }
}
