/*
 * Drives UsageTracker with a clock the test can move. It checks that server word counts replace
 * local counts, and that hitting the limit blocks rewrites until the UTC date changes.
 */
namespace DraveRio.Core.Tests;

public class UsageTrackerTests
{
    /// <summary>
    /// The clock starts at 23:00 UTC, so adding two hours crosses into a new UTC day.
    /// </summary>
    private DateTimeOffset now = new(2026, 6, 1, 23, 0, 0, TimeSpan.Zero);

    [Fact]
    public void TheServersCountWinsElseALocalCount()
    {
        var usage = new UsageTracker(() => now);

        usage.Record(UsageTracker.CountWords(" two\twords\n"), null);
        Assert.Equal(2, usage.WordsUsedToday);

        usage.Record(5, new Usage(120, 50000));
        Assert.Equal(120, usage.WordsUsedToday);

        // A null word count from the server keeps the last known value of 120.
        usage.UpdateFromServer(new Usage(null, 50000));
        Assert.Equal(120, usage.WordsUsedToday);
    }

    [Fact]
    public void TheLimitStopsRewritesUntilANewUtcDay()
    {
        var usage = new UsageTracker(() => now);
        usage.UpdateFromServer(new Usage(50000, 50000));
        Assert.False(usage.CanRewrite);
        Assert.Equal(0, usage.WordsLeftToday);

        now = now.AddHours(2);

        Assert.True(usage.CanRewrite);
        // On the new day the used count resets, so all 50000 words are available again.
        Assert.Equal(50000, usage.WordsLeftToday);
    }
}
