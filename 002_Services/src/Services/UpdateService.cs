using System;
using System.Threading.Tasks;
using DraveRio.Core;
using Velopack;

namespace DraveRio.Services;

/// <summary>Checks for, downloads and applies updates with Velopack, from the Windows releases feed.</summary>
internal sealed class UpdateService
{
    private readonly UpdateManager? manager;
    private VelopackAsset? ready;

    public UpdateService()
    {
        try
        {
            manager = new UpdateManager(Links.UpdateFeed);
            ready = manager.IsInstalled ? manager.UpdatePendingRestart : null; // downloaded before the last quit
        }
        catch (Exception e)
        {
            Log.Error("update manager", e);
        }
    }

    /// <summary>A downloaded version became ready, or went.</summary>
    public event Action? Changed;

    public string CurrentVersion => manager?.CurrentVersion?.ToString() ?? AppServices.Current.Version;

    /// <summary>The version downloaded and waiting for a restart.</summary>
    public string? ReadyVersion => ready?.Version.ToString();

    /// <summary>Checks, downloads what it finds, and answers with the line that Settings shows.</summary>
    public async Task<string> CheckAsync()
    {
        if (manager is not { IsInstalled: true })
        {
            return "Updates work only in the installed app.";
        }

        try
        {
            var update = await manager.CheckForUpdatesAsync();
            if (update is null)
            {
                return ready is null ? "AI Grammatic is up to date." : Ready();
            }

            await manager.DownloadUpdatesAsync(update);
            var before = ReadyVersion;
            ready = update.TargetFullRelease;
            Log.Info($"update {ReadyVersion} downloaded");
            if (ReadyVersion != before) Changed?.Invoke();
            return Ready();
        }
        catch (Exception e)
        {
            Log.Error("update check", e);
            return "Couldn't check for updates. Try again later.";
        }
    }

    public void RestartToUpdate()
    {
        if (manager is null || ready is null) return;
        try
        {
            Log.Info($"restarting to update to {ReadyVersion}");
            manager.ApplyUpdatesAndRestart(ready);
        }
        catch (Exception e)
        {
            Log.Error("apply update", e);
        }
    }

    private string Ready() => $"Version {ReadyVersion} is ready. Restart to update.";
}
