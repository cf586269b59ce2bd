using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using DraveRio.Core;
using DraveRio.UI;

namespace DraveRio.Services;

/// <summary>All the app's shared services, started together when it launches.</summary>
internal sealed class AppServices
{
    /// <summary>
    /// Assigned only by Start and null until then, so nothing may read it before launch.
    /// </summary>
    public static AppServices Current { get; private set; } = null!;

    public AppSettings Settings { get; }
    public ApiClient Api { get; }
    public LicenseService License { get; }
    public UsageTracker Usage { get; } = new();
    public HotkeyService Hotkeys { get; } = new();
    public UpdateService Updates { get; } = new();
    public RewriteController Rewriter { get; }
    public HudWindow Hud { get; } = new();
    public string Version { get; }

    /// <summary>The settings changed somewhere (the panel, a shortcut): the app tells its open views.</summary>
    public event Action? SettingsChanged;

    private readonly JsonFile<AppSettings> settingsFile = new(AppPaths.Settings);

    /// <summary>
    /// Settings are loaded and normalised first, because the fallback device id is stored in them.
    /// </summary>
    private AppServices()
    {
        Settings = settingsFile.Load();
        Settings.Normalize();

        Version = typeof(AppServices).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
        var http = new HttpClient();
        http.DefaultRequestHeaders.UserAgent.ParseAdd("DraveRio-Windows/" + Version);
        Api = new ApiClient(http, "https://rewrite-app.example");

        var machine = AppPaths.MachineGuid();
        if (machine == null)
        {
            // ??= keeps an id created on an earlier run, and saving right away keeps it the same
            // after a restart, since the licence is bound to it.
            Settings.FallbackDeviceId ??= Guid.NewGuid().ToString().ToUpperInvariant();
            settingsFile.Save(Settings);
            machine = Settings.FallbackDeviceId;
        }
        License = new LicenseService(Api, new JsonFile<LicenseData>(AppPaths.License), machine);
        // Created last, so every other service is already assigned when it receives this instance.
        Rewriter = new RewriteController(this);
    }

    public static AppServices Start()
    {
        Current = new AppServices();
        return Current;
    }

    /// <summary>
    /// Normalised before saving so the file and the hotkeys see the same values. A failed save is
    /// only logged: shortcuts and listeners are still updated.
    /// </summary>
    public void SaveSettings()
    {
        Settings.Normalize();
        try { settingsFile.Save(Settings); }
        catch (Exception e) { Log.Error("save settings", e); }
        ApplyShortcuts();
        SettingsChanged?.Invoke();
    }

    /// <summary>Registers the system-wide hotkeys for every language. A shortcut already taken by
    /// another app is left out and reported in the tray menu.</summary>
    public void ApplyShortcuts() => Hotkeys.Register(Slots());

    /// <summary>
    /// Two slots per language, casual then formal, in the order of Settings.Languages.
    /// </summary>
    public IReadOnlyList<ShortcutSlot> Slots() =>
        Settings.Languages.SelectMany(l => new[]
        {
            new ShortcutSlot(l.Language, Tone.Casual, l.Casual),
            new ShortcutSlot(l.Language, Tone.Formal, l.Formal)
        }).ToList();

    public string MainShortcut => Settings.Main.Casual.Display;
}

/// <summary>A shortcut's language and tone, to open the panel at the right spot.</summary>
internal sealed record ShortcutSlot(string Language, Tone Tone, Shortcut Shortcut);
