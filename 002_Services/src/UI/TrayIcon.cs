/*
 * Puts the app's icon in the notification area and fills its menu from the shared services. The
 * menu is rebuilt from scratch each time it opens, so license status, words left, shortcuts,
 * hotkey conflicts, the last rewrite and a pending update show current values. Info adds disabled
 * text rows, Item adds clickable rows, and Separator adds a divider only where it would not lead
 * the menu or repeat one.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DraveRio.Core;
using DraveRio.Services;
using H.NotifyIcon;

namespace DraveRio.UI;

/// <summary>The icon in the notification area, with its menu.</summary>
internal sealed class TrayIcon : IDisposable
{
    private readonly AppServices app;
    private readonly TaskbarIcon icon;
    private readonly ContextMenu menu = new();

    public TrayIcon(AppServices app)
    {
        this.app = app;
        icon = new TaskbarIcon
        {
            ToolTipText = "AI Grammatic",
            IconSource = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/AppIcon.ico")),
            ContextMenu = menu,
            MenuActivation = H.NotifyIcon.Core.PopupActivationMode.LeftOrRightClick
        };
        menu.Opened += (_, _) => Rebuild();
        icon.ForceCreate(false);
        Rebuild();
    }

    private void Rebuild()
    {
        menu.Items.Clear();
        var license = app.License.State;

        // The first row chooses between three texts: the license's own status when rewriting is
        // allowed, an ended notice for an expired plan, and otherwise a trial prompt.
        Info(license.CanRewrite ? license.StatusText
                                : license.Kind == PlanKind.Expired ? "Your subscription has ended"
                                                                   : "Start your 7-day free trial to rewrite");
        if (license.CanRewrite)
            Info($"{app.Usage.WordsLeftToday:N0} of {Catalog.DailyWordLimit:N0} words left today");

        Separator();
        foreach (var language in app.Settings.Languages)
            Info($"{language.Language}: {language.Casual.Display}  ·  formal: {language.Formal.Display}");

        if (app.Hotkeys.Failed.Count > 0)
            Item("Some shortcuts are taken: change them…", () => SettingsWindow.Present(SettingsPage.Languages));

        if (app.Rewriter.LastResult != null)
            Item("Copy Last Rewrite", () => app.Rewriter.CopyLastResult());

        Separator();
        // Without a usable license the menu offers a purchase or renewal link plus key entry. With
        // one, billing management appears only when a key is stored.
        if (!license.CanRewrite)
        {
            Item(license.Kind == PlanKind.Expired ? "Renew…" : "Start Free Trial…",
                 () => PlanWindow.OpenUrl("https://rewrite-app.example/pricing"));
            Item("Enter License Key…", () => SettingsWindow.Present(SettingsPage.License));
        }
        else if (app.License.Key != null)
        {
            Item("Manage Subscription…", () => PlanWindow.OpenUrl("https://rewrite-app.example/billing"));
        }

        if (app.Updates.ReadyVersion is { } ready)
            Item("Restart to Update to " + ready, app.Updates.RestartToUpdate);

        Separator();
        Item("Settings…", () => SettingsWindow.Present(SettingsPage.Languages));
        Item("Setup Guide…", () => OnboardingWindow.Present(0));
        Item("Email Support…", () => PlanWindow.OpenUrl("mailto:support@rewrite-app.example?subject=AI%20Grammatic%20for%20Windows"));
        Separator();
        Item("Quit AI Grammatic", () => System.Windows.Application.Current.Shutdown());
    }

    private void Info(string text)
    {
        menu.Items.Add(new MenuItem { Header = text, IsEnabled = false });
    }

    private void Item(string text, Action action)
    {
        var item = new MenuItem { Header = text };
        item.Click += (_, _) => action();
        menu.Items.Add(item);
    }

    private void Separator()
    {
        // If nothing is added between two Separator calls, the second one is skipped, so optional
        // sections that are absent collapse into a single divider.
        if (menu.Items.Count > 0 && menu.Items[^1] is not System.Windows.Controls.Separator) menu.Items.Add(new System.Windows.Controls.Separator());
    }

    public void Dispose() => icon.Dispose();
}
