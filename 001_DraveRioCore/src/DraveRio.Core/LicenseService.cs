using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DraveRio.Core;

public sealed record ActivationResult(ActivationOutcome Outcome, string Message)
{
    public bool Ok => Outcome == ActivationOutcome.Activated;
}

public sealed record TransferResult(TransferOutcome Outcome, string Message);

/// <summary>A paying member's referral code, plus the rewards earned from it - the whole story behind the Settings → License "Invite a friend" card.</summary>
public sealed record InviteInfo(string Link, int Friends, int Paying, int Months)
{
    /// <summary>"2 friends joined · 1 subscribed", the card's count line. Null while nothing has converted yet, so that row simply doesn't show.</summary>
    public string? StatsLine
    {
        get
        {
            var parts = new List<string>();
            if (Friends > 0)
            {
                parts.Add($"{Friends} {(Friends == 1 ? "friend" : "friends")} joined");
            }

            if (Paying > 0)
            {
                parts.Add($"{Paying} subscribed");
            }

            if (Months > 0)
            {
                parts.Add($"{Months} free {(Months == 1 ? "month" : "months")} earned");
            }

            return parts.Count == 0 ? null : string.Join(" · ", parts);
        }
    }
}

/// <summary>The license has lapsed or moved, so the app stops rewriting until it's renewed.</summary>
public sealed record LicenseEnded(string Title, string Message, bool MovedToAnotherComputer);

/// <summary>
/// The licence lifecycle: activate (first server contact), re-check, transfer, invite and
/// device registration, all through the shared API client.
/// </summary>
public sealed class LicenseService
{
    private readonly ApiClient api;
    private readonly JsonFile<LicenseData> store;
    private readonly Func<DateTimeOffset> now;
    private LicenseData data;

    public LicenseService(ApiClient api, JsonFile<LicenseData> store, string deviceId, Func<DateTimeOffset>? clock = null)
    {
        this.api = api;
        this.store = store;
        now = clock ?? (() => DateTimeOffset.UtcNow);
        data = store.Load();
        DeviceId = deviceId;
    }

    public string DeviceId { get; }

    public LicenseState State => LicenseRules.Compute(data, now());

    public string? Key => string.IsNullOrEmpty(data.Key) ? null : data.Key;

    public LicenseData Data => data;

    /// <summary>Fired whenever the stored license state changes (activation, re-check, deactivation).</summary>
    public event Action? Changed;

    /// <summary>Fired when a re-check finds the subscription is over or the license moved to another PC.</summary>
    public event Action<LicenseEnded>? Ended;

    public async Task<ActivationResult> ActivateAsync(string key, CancellationToken ct = default)
    {
        var trimmed = key.Trim();
        if (trimmed.Length == 0)
        {
            return new(ActivationOutcome.EmptyKey, "Paste your license key first.");
        }

        ApiReply reply;
        try
        {
            reply = await api.PostAsync("/api/verify-license", new { licenseKey = trimmed, deviceId = DeviceId, platform = "windows" }, TimeSpan.FromSeconds(15), ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new(ActivationOutcome.NetworkError, "Couldn't check the license: no connection to draverio.com.");
        }

        if (reply.Status == 200 && reply.Bool("valid") is true)
        {
            var now = this.now();
            data.Key = trimmed;
            data.PlanType = reply.String("plan_type") ?? "premium";
            data.LastOnlineCheck = now;
            data.LastVerified = now;
            data.ExpiresAt = ParseDate(reply.String("expires_at")) ?? now.AddDays(30);
            data.PaidThrough = ParseDate(reply.String("paid_through")) ?? (reply.Int("days_remaining") is int days ? now.AddDays(days) : null);
            data.TrialEndsAt = ParseDate(reply.String("trial_ends_at"));
            Save();
            return new(ActivationOutcome.Activated, reply.String("message") ?? "License activated.");
        }

        if (reply.Status == 200)
        {
            var message = reply.String("error") ?? reply.String("message") ?? "Invalid license key";
            return message.Contains("another device", StringComparison.OrdinalIgnoreCase)
                ? new(ActivationOutcome.DeviceConflict, "This license is already active on another PC.")
                : new(ActivationOutcome.InvalidKey, message);
        }

        return new(ActivationOutcome.NetworkError, $"Couldn't check the license: the server answered HTTP {reply.Status}.");
    }

    /// <summary>
    /// Re-checks the stored key. Offline / server errors are tolerated; only a server-confirmed
    /// "not valid" or a move to another device ends the license.
    /// </summary>
    public async Task ReverifyAsync(bool force = false, CancellationToken ct = default)
    {
        var key = Key;
        if (key is null)
        {
            return;
        }

        if (!force && !LicenseRules.ShouldReverify(data, State, now()))
        {
            return;
        }

        var wasTrial = State.InTrial;
        var result = await ActivateAsync(key, ct);
        switch (result.Outcome)
        {
            case ActivationOutcome.InvalidKey:
                Deactivate();
                Ended?.Invoke(wasTrial
                    ? new("Your free trial has ended", "AI Grammatic needs a subscription to rewrite. Subscribe on draverio.com to keep going; your settings and shortcuts are all still here.", false)
                    : new("Your subscription has ended", "AI Grammatic needs a subscription to rewrite. Renew on draverio.com to keep going; your settings and shortcuts are all still here.", false));
                break;
            case ActivationOutcome.DeviceConflict:
                Deactivate();
                Ended?.Invoke(new("Your license is now active on another PC", "A license works on one PC (and one Mac) at a time. To move it back here, activate it again in Settings → License and confirm the move from your email.", true));
                break;
        }
    }

    /// <summary>
    /// Takes the license over from whichever device currently holds it: the server emails the
    /// customer a confirmation link, and once they click it the app can simply activate again
    /// (ActivateAsync), which does the move.
    /// </summary>
    public async Task<TransferResult> RequestTransferAsync(string key, CancellationToken ct = default)
    {
        try
        {
            var reply = await api.PostAsync("/api/license/transfer", new { licenseKey = key.Trim(), deviceId = DeviceId, platform = "windows" }, TimeSpan.FromSeconds(15), ct);
            if (reply.Status != 200)
            {
                return new(TransferOutcome.Failed, reply.String("error") ?? $"Couldn't start the move (HTTP {reply.Status}).");
            }

            return string.Equals(reply.String("status"), "email_sent", StringComparison.Ordinal)
                ? new(TransferOutcome.EmailSent, $"We emailed a link to {reply.String("email") ?? "the purchase email"}. Open it and confirm, then click Activate here again.")
                : new(TransferOutcome.ActivateNow, ""); // no confirmation needed - a plain activate takes it straight away
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new(TransferOutcome.Failed, "Couldn't reach draverio.com. Check your connection and try again.");
        }
    }

    /// <summary>
    /// The signed-in user's own referral link and its current reward totals, or null when there's none to show: no key,
    /// a network failure, or a reply that isn't HTTP 200 with a link.
    /// </summary>
    public async Task<InviteInfo?> GetInviteAsync(CancellationToken ct = default)
    {
        if (Key is not { } key)
        {
            return null;
        }

        try
        {
            var reply = await api.PostAsync("/api/invite", new { licenseKey = key }, TimeSpan.FromSeconds(15), ct);
            if (reply.Status != 200 || reply.String("link") is not { } link)
            {
                return null;
            }

            return new(link, reply.Int("friends") ?? 0, reply.Int("paying") ?? 0, reply.Int("months") ?? 0);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return null;
        }
    }

    public async Task RegisterDeviceIfNeededAsync(CancellationToken ct = default)
    {
        if (data.DeviceRegistered)
        {
            return;
        }

        try
        {
            var reply = await api.PostAsync("/api/device/register", new { deviceId = DeviceId }, TimeSpan.FromSeconds(15), ct);
            if (reply.Status != 200)
            {
                return; // not recorded yet; try again at the next launch
            }

            data.DeviceRegistered = true;
            if (reply.String("plan_type") == "premium")
            {
                data.DevicePlan = "premium";
            }

            Save();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Offline: try again at the next launch.
        }
    }

    /// <summary>Stores the server's word on this device's plan ("premium" or none), whenever no personal key is stored.</summary>
    public void ApplyServerPlan(string plan)
    {
        if (Key is not null)
        {
            return;
        }

        string? newPlan = plan is "premium" ? "premium" : null;
        if (data.DevicePlan == newPlan)
        {
            return;
        }

        data.DevicePlan = newPlan;
        Save();
    }

    /// <summary>Frees this PC's seat on the server so the key can be activated on another PC, then forgets it here.</summary>
    public async Task<(bool Ok, string? Error)> ReleaseAsync(CancellationToken ct = default)
    {
        try
        {
            var reply = await api.PostAsync("/api/license/release", new { licenseKey = Key, deviceId = DeviceId, platform = "windows" }, TimeSpan.FromSeconds(15), ct);
            if (reply.Status != 200)
            {
                return (false, reply.String("error") ?? $"Couldn't deactivate (HTTP {reply.Status}).");
            }

            Deactivate();
            return (true, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return (false, "Couldn't reach draverio.com. Check your connection and try again.");
        }
    }

    /// <summary>Forgets the license on this device, keeping only its registration.</summary>
    public void Deactivate()
    {
        var registered = data.DeviceRegistered; // the server still knows this device
        data = new LicenseData { DeviceRegistered = registered };
        Save();
    }

    private void Save()
    {
        store.Save(data);
        Changed?.Invoke();
    }

    private static DateTimeOffset? ParseDate(string? iso) => iso is not null &&
        DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var value) ? value : null;
}
