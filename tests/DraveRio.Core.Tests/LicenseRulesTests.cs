namespace DraveRio.Core.Tests;

public class LicenseRulesTests
{
    /// <summary>
    /// A fixed clock keeps the day counts exact.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);

    private static LicenseData Keyed(int checkedDaysAgo = 0, int expiresInDays = 20, string plan = "premium") => new()
    {
        Key = "KEY-1",
        PlanType = plan,
        LastOnlineCheck = Now.AddDays(-checkedDaysAgo),
        LastVerified = Now.AddDays(-checkedDaysAgo),
        ExpiresAt = Now.AddDays(expiresInDays),
    };

    [Fact]
    public void OfflineGraceLastsThreeDays()
    {
        // Three days since the last online check still passes; four do not. A key never checked
        // online is expired even before its expiry date.
        Assert.Equal(PlanKind.Premium, LicenseRules.Compute(Keyed(checkedDaysAgo: 3), Now).Kind);
        Assert.Equal(PlanKind.Expired, LicenseRules.Compute(Keyed(checkedDaysAgo: 4), Now).Kind);
        Assert.Equal(PlanKind.Expired, LicenseRules.Compute(new LicenseData { Key = "K", ExpiresAt = Now.AddDays(5) }, Now).Kind);
    }

    [Fact]
    public void ALicenseEndsAtItsExpiry()
    {
        // An expiry equal to now already counts as ended.
        Assert.Equal(PlanKind.Expired, LicenseRules.Compute(Keyed(expiresInDays: 0), Now).Kind);
        Assert.False(LicenseRules.Compute(Keyed(expiresInDays: 0), Now).CanRewrite);
    }

    [Fact]
    public void ATrialCountsOnlyUntilItEnds()
    {
        var data = Keyed();
        data.TrialEndsAt = Now.AddDays(2);
        Assert.True(LicenseRules.Compute(data, Now).InTrial);
        Assert.StartsWith("Free trial until", LicenseRules.Compute(data, Now).StatusText);

        // Once the trial end has passed, the plan stays Premium and only the trial flag drops.
        data.TrialEndsAt = Now.AddDays(-1);
        var state = LicenseRules.Compute(data, Now);
        Assert.Equal(PlanKind.Premium, state.Kind);
        Assert.False(state.InTrial);
    }

    [Fact]
    public void ProAndTheDevicePlan()
    {
        Assert.Equal(PlanKind.Pro, LicenseRules.Compute(Keyed(plan: "pro"), Now).Kind);
        // Without a key, DevicePlan decides the plan.
        Assert.Equal(PlanKind.Premium, LicenseRules.Compute(new LicenseData { DevicePlan = "premium" }, Now).Kind);
        Assert.Equal(PlanKind.None, LicenseRules.Compute(new LicenseData(), Now).Kind);
        Assert.Equal("No subscription", LicenseRules.Compute(new LicenseData(), Now).StatusText);
    }

    [Fact]
    public void ReverifyIsDueDailyNearExpiryAndWhenExpired()
    {
        bool Due(LicenseData d) => LicenseRules.ShouldReverify(d, LicenseRules.Compute(d, Now), Now);

        // Never due without a key. Otherwise due once a day has passed since the last check, when
        // expiry is a day away, or well past the grace period.
        Assert.False(Due(new LicenseData()));
        Assert.False(Due(Keyed(checkedDaysAgo: 0)));
        Assert.True(Due(Keyed(checkedDaysAgo: 1)));
        Assert.True(Due(Keyed(expiresInDays: 1)));
        Assert.True(Due(Keyed(checkedDaysAgo: 5)));
    }
}
