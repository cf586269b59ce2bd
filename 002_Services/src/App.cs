namespace DraveRio;

using System.Windows;
using DraveRio.Core;
using DraveRio.Services;
using DraveRio.UI;
using Microsoft.Win32;

public partial class App : Application
{
    internal string[] Args { get; init; } = [];
    internal SingleInstance? Instance { get; init; }
    private TrayIcon? tray;
    /// <summary>
    /// Hourly timer, started only after the first license registration and reverification finish in
    /// StartBackgroundWork.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer hourly = new() { Interval = TimeSpan.FromHours(1) };
    /// <summary>
    /// MinValue lets the first HourlyWork pass the 23-hour gate, so updates are checked soon after
    /// start.
    /// </summary>
    private DateTime lastUpdateCheck = DateTime.MinValue;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // UI-thread exceptions are marked handled so the app keeps running; the domain-level
        // handler below can only log.
        DispatcherUnhandledException += (_, ex) => { Log.Error("unhandled", ex.Exception); ex.Handled = true; };
        AppDomain.CurrentDomain.UnhandledException += (_, ex) => Log.Error("fatal", ex.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, ex) => { Log.Error("task", ex.Exception); ex.SetObserved(); };

        var app = AppServices.Start();
        Log.Info($"AI Grammatic {app.Version} starting on {Environment.OSVersion}, args: {string.Join(' ', Args)}");
        SystemIntegration.RegisterProtocol();
        SystemIntegration.RefreshLaunchAtLogin();
        tray = new TrayIcon(app);

        // Send is the highest dispatcher priority, so a rewrite triggered by a hotkey runs ahead
        // of other queued UI work.
        app.Hotkeys.Pressed += (slot) => Dispatcher.BeginInvoke(() => app.Rewriter.Trigger(slot), System.Windows.Threading.DispatcherPriority.Send);
        app.ApplyShortcuts();

        app.Rewriter.SubscriptionNeeded += () => ShowStartTrial(app);
        app.Rewriter.LimitReached += () => PlanWindow.Present(PlanWindowKind.Limit);
        app.Rewriter.LicenseProblem += (message) => PlanWindow.Present(PlanWindowKind.LicenseProblem, message: message);
        // Unlike the rewriter handlers above, this one goes through the dispatcher before opening
        // a window.
        app.License.Ended += (ended) => Dispatcher.BeginInvoke(() => PlanWindow.Present(PlanWindowKind.Ended, title: ended.Title, message: ended.Message, movedToAnotherComputer: ended.MovedToAnotherComputer));

        // Each message is a link or "show" sent by a second launch in Program.Main, and it is
        // handled on the UI thread.
        Instance?.Listen((message) => Dispatcher.BeginInvoke(() => HandleMessage(app, message)));

        Microsoft.Win32.SystemEvents.PowerModeChanged += (_, ev) =>
        {
            // After the machine resumes from sleep, the license is checked again.
            if (ev.Mode == PowerModes.Resume) Dispatcher.BeginInvoke(async () => await app.License.ReverifyAsync());
        };

        // The result is discarded so startup continues while the license calls run.
        _ = StartBackgroundWork(app);

        var firstLink = Args.FirstOrDefault(IsLink);
        if (!app.Settings.OnboardingDone) OnboardingWindow.Present(0);
        if (firstLink != null) HandleLink(app, firstLink);
        else if (Program.UpdatedTo is { } version)
            app.Hud.Present($"AI Grammatic was updated to {version}", HudStyle.Success);
        else if (app.Settings.OnboardingDone && !Args.Contains("--autostart")) SettingsWindow.Present(SettingsPage.Languages);
    }

    private async Task StartBackgroundWork(AppServices app)
    {
        await app.License.RegisterDeviceIfNeededAsync();
        await app.License.ReverifyAsync();
        hourly.Tick += async (_, _) => await HourlyWork(app);
        hourly.Start();
        // One extra pass 20 seconds after start means the first update check does not wait for the
        // first hourly tick.
        await Task.Delay(TimeSpan.FromSeconds(20));
        await HourlyWork(app);
    }

    private async Task HourlyWork(AppServices app)
    {
        await app.License.ReverifyAsync();
        // The update check runs only when enabled, when no version is ready, and after more than
        // 23 hours. With a check at start+20s, the tick at start+23h sees 22h59m40s, so the next
        // check falls on the start+24h tick.
        if (app.Settings.CheckForUpdates && app.Updates.ReadyVersion == null && DateTime.UtcNow - lastUpdateCheck > TimeSpan.FromHours(23))
        {
            // The timestamp is set before awaiting, so a tick that arrives during a slow check
            // does not start a second one.
            lastUpdateCheck = DateTime.UtcNow;
            await app.Updates.CheckAsync();
        }
    }

    private static void HandleMessage(AppServices app, string message)
    {
        // A message that is not a link, such as "show", brings up onboarding or settings instead.
        if (IsLink(message)) HandleLink(app, message);
        else if (!app.Settings.OnboardingDone) OnboardingWindow.Present(0);
        else SettingsWindow.Present(SettingsPage.Languages);
    }

    private static bool IsLink(string arg) => arg.StartsWith("draverio:", StringComparison.OrdinalIgnoreCase);

    private static void HandleLink(AppServices app, string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || !uri.Host.Equals("activate", StringComparison.OrdinalIgnoreCase)) return;
        // Takes the first key parameter. Pairs without '=' are skipped, Split with a count of 2
        // keeps any later '=' in the value, and the value is unescaped and trimmed.
        var key = uri.Query.TrimStart('?').Split('&').Select((p) => p.Split('=', 2)).Where((p) => p.Length == 2 && p[0] == "key").Select((p) => Uri.UnescapeDataString(p[1]).Trim()).FirstOrDefault();
        if (string.IsNullOrEmpty(key)) return;
        Log.Info("activation link received");
        // The key already in use is not activated again; the license page is simply shown.
        if (key == app.License.Key)
        {
            SettingsWindow.Present(SettingsPage.License);
            return;
        }
        // Onboarding takes the key only while it is open and the license cannot rewrite yet;
        // otherwise the settings license page receives it.
        if (OnboardingWindow.IsOpen && !app.License.State.CanRewrite) OnboardingWindow.ActivateFromLink(key);
        else SettingsWindow.Present(SettingsPage.License, key);
    }

    private static void ShowStartTrial(AppServices app)
    {
        // An open onboarding window is brought forward instead of a plan window; expired plans get
        // Trial, and other states get Welcome.
        if (OnboardingWindow.IsOpen) OnboardingWindow.Present(0);
        else PlanWindow.Present(app.License.State.Kind == PlanKind.Expired ? PlanWindowKind.Trial : PlanWindowKind.Welcome);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Log.Info("quit");
        tray?.Dispose();
        AppServices.Current?.Hotkeys.Dispose();
        base.OnExit(e);
    }
}
