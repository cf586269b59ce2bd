namespace DraveRio.Core;

// Web addresses the app opens.
public static class Links
{
    // Domain homepage
    public const string Site = "https://rewrite-helper.example";

    // Pricing Page for plans
    public const string Pricing = "https://rewrite-helper.example/pricing";

    // Billing page
    public const string Billing = "https://rewrite-helper.example/billing";

    // Support e-mail address.
    public const string SupportEmail = "hi@rewrite-helper.example";

    // mailto link to support.
    public const string Support = $"mailto:{SupportEmail}?subject=Rewrite%20Helper%20for%20Windows";

    // Downloads page for the Windows build.
    public const string UpdateFeed = Site + "/releases/windows";
}
