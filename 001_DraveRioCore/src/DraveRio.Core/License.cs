/*
 * Turns persisted license data into an effective plan and decides when it must be checked again
 * with the server. Compute takes the clock as an argument: keyless data falls back to the device
 * plan, while a keyed license expires once its last online check is too old or its stored expiry
 * has passed. ShouldReverify uses the same data plus the computed state. The date helpers produce
 * the text StatusText shows.
 */
using System;
using System.Globalization;

namespace DraveRio.Core;

/// What the license amounts to at a moment in time. CanRewrite is true for
/// Premium and Pro.
public readonly record struct LicenseState(PlanKind Kind, DateTimeOffset? ActiveUntil = null, DateTimeOffset? TrialEndsAt = null)
{
    public bool CanRewrite => Kind is PlanKind.Premium or PlanKind.Pro;

    /// <summary>
    /// Compute sets TrialEndsAt only on a keyed Premium state whose trial end is still in the
    /// future.
    /// </summary>
    public bool InTrial => TrialEndsAt is not null;

    /// <summary>
    /// Trial wording wins over the paid date; an ActiveUntil 400 or more days ahead is not shown,
    /// leaving plain "Subscribed".
    /// </summary>
    public string StatusText => Kind switch
    {
        PlanKind.None => "No subscription",
        PlanKind.Expired => "Subscription ended",
        _ when TrialEndsAt is { } trial => $"Free trial until {LicenseRules.ShortDate(trial)}",
        _ when LicenseRules.ShownDate(ActiveUntil) is { } active => $"Subscribed until {active}",
        _ => "Subscribed",
    };
}

/// Persisted license state. Without a Key, the device plan decides the tier.
public sealed class LicenseData
{
    public string? Key { get; set; }
    public string? PlanType { get; set; }
    public DateTimeOffset? ExpiresAt { get; set; }
    public DateTimeOffset? PaidThrough { get; set; }
    public DateTimeOffset? TrialEndsAt { get; set; }
    public DateTimeOffset? LastVerified { get; set; }
    public DateTimeOffset? LastOnlineCheck { get; set; }
    public string? DevicePlan { get; set; }
    public bool DeviceRegistered { get; set; }
}

public static class LicenseRules
{
    public const int OfflineGraceDays = 3;
    public static readonly TimeSpan ReverifyInterval = TimeSpan.FromHours(24);

    public static LicenseState Compute(LicenseData data, DateTimeOffset now)
    {
        if (string.IsNullOrEmpty(data.Key))
        {
            // Only the exact string "premium" grants Premium, and with no dates, so such a state
            // never reports a trial.
            return data.DevicePlan == "premium" ? new LicenseState(PlanKind.Premium) : new LicenseState(PlanKind.None);
        }
        var anchor = data.LastOnlineCheck;
        // TimeSpan.Days truncates, so an anchor 3 days 23 hours old still passes while 4 full days
        // expires; a missing anchor expires at once.
        if (anchor == null || (now - anchor.Value).Days > OfflineGraceDays) return new LicenseState(PlanKind.Expired);
        if (data.ExpiresAt is not { } expires || now >= expires) return new LicenseState(PlanKind.Expired);
        var trial = data.TrialEndsAt is { } t && t > now ? t : (DateTimeOffset?)null;
        // Pro drops the trial date, so InTrial is false for every Pro state.
        if (data.PlanType == "pro") return new LicenseState(PlanKind.Pro, data.PaidThrough);
        return new LicenseState(PlanKind.Premium, data.PaidThrough, trial);
    }

    public static bool ShouldReverify(LicenseData data, LicenseState state, DateTimeOffset now)
    {
        if (string.IsNullOrEmpty(data.Key)) return false;
        // Keyed licenses are rechecked immediately when expired, lacking an expiry, or under two
        // days from it, including already past; otherwise after 24 hours since LastVerified, or at
        // once if never verified.
        if (state.Kind == PlanKind.Expired || data.ExpiresAt is not { } expires || expires - now < TimeSpan.FromDays(2)) return true;
        if (data.LastVerified is { } verified) return now - verified >= ReverifyInterval;
        return true;
    }

    public static string ShortDate(DateTimeOffset date)
        => date.ToLocalTime().ToString("MMM d, yyyy", CultureInfo.GetCultureInfo("en-US"));

    public static string? ShownDate(DateTimeOffset? date)
        => date is { } d && d - DateTimeOffset.UtcNow < TimeSpan.FromDays(400) ? ShortDate(d) : null;
}
