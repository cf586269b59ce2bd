namespace DraveRio.Core;

// Tracks words rewritten today against the daily allowance.
public sealed class UsageTracker
{
    private readonly Func<DateTimeOffset> now;

    // Utc calendar day the current count belongs to.
    private DateOnly day;

    // Words run through the model today.
    private int words;

    // The clock defaults to the current UTC time.
    public UsageTracker(Func<DateTimeOffset>? clock = null)
    {
        now = clock ?? (() => DateTimeOffset.UtcNow);
        // Starts on today's UTC day, so the first read does not trigger a reset.
        day = DateOnly.FromDateTime(now().UtcDateTime);
    }

    // Words used today; resets on a new UTC day.
    public int WordsUsedToday
    {
        get
        {
            ResetIfNewDay();
            return words;
        }
    }

    // Words left in today's allowance, never below zero.
    public int WordsLeftToday => Math.Max(0, Catalog.DailyWordLimit - WordsUsedToday);

    // Whether today's allowance still has room.
    public bool CanRewrite => WordsUsedToday < Catalog.DailyWordLimit;

    // After a rewrite went through. The server's count wins,
    // else count locally.
    public void Record(int inputWords, Usage? server)
    {
        ResetIfNewDay();
        // A server count replaces the local one, even if lower, and inputWords is then ignored.
        // With 100 used and 30 input: no server count gives 130, a server count of 120 gives 120.
        words = server?.WordsUsed ?? words + inputWords;
    }

    // Takes the server's word count when it reports one.
    public void UpdateFromServer(Usage usage)
    {
        ResetIfNewDay();

        // A missing count leaves the local total as it is.
        if (usage.WordsUsed is { } used) words = used;
    }

    // When the daily allowance resets (next UTC midnight), in local time.
    public string ResetDescription
    {
        get
        {
            var tomorrow = new DateTimeOffset(
                DateOnly.FromDateTime(now().UtcDateTime).AddDays(1).ToDateTime(TimeOnly.MinValue),
                TimeSpan.Zero).ToLocalTime();
            // en-US is fixed, so the time always reads like "7:00 PM" whatever the user's culture.
            var time = tomorrow.ToString("h:mm tt",
                System.Globalization.CultureInfo.GetCultureInfo("en-US"));
            // West of UTC the reset falls on the same local day. At UTC-5 it reads "at 7:00 PM";
            // at UTC+2 it is usually "tomorrow at 2:00 AM".
            return tomorrow.Date == now().ToLocalTime().Date ? $"at {time}" : $"tomorrow at {time}";
        }
    }

    // Word count: runs separated by whitespace.
    public static int CountWords(string text) =>
        text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;

    // Crossing into a new UTC day resets the count.
    private void ResetIfNewDay()
    {
        var currentDay = DateOnly.FromDateTime(now().UtcDateTime);

        // Only equality is checked, so a clock moved back a day also resets the count.
        if (currentDay == day) return;

        day = currentDay;
        words = 0;
    }
}
