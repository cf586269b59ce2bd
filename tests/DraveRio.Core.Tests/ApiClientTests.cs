using System.Net;

namespace DraveRio.Core.Tests;

public class ApiClientTests
{
    /// <summary>
    /// The key defaults to null, so requests from this helper carry no licence key.
    /// </summary>
    private static CompletionRequest Request(string? key = null) =>
        new("DEVICE-1", Provider.OpenAI, "gpt-5.6-luna", "German", RewriteStyle.Professional, Tone.Formal, "hallo welt", key, null);

    [Fact]
    public async Task ImprovePostsTheRewriteAndReturnsTheTrimmedResult()
    {
        // The result is padded with spaces and a newline so the test can show that ImproveAsync
        // trims it.
        var server = new FakeServer().Reply(HttpStatusCode.OK, """{"result":"  Hallo Welt. \n","usage":{"words_used":12,"words_limit":50000},"plan_type":"premium"}""");

        var result = await server.Client().ImproveAsync(Request());

        Assert.Equal("Hallo Welt.", result.Text);
        Assert.Equal(new Usage(12, 50000), result.Usage);
        Assert.Equal("premium", result.PlanType);
        var (path, body) = Assert.Single(server.Requests);
        Assert.Equal("/api/ai/completion", path);
        Assert.Equal("openai", body.GetProperty("provider").GetString());
        Assert.Equal("gpt-5.6-luna", body.GetProperty("model").GetString());
        Assert.Equal("German", body.GetProperty("target_language").GetString());
        Assert.Equal("professional", body.GetProperty("rewrite_style").GetString());
        Assert.Equal("formal", body.GetProperty("tone").GetString());
        // The text travels wrapped in <text> tags, not as typed.
        Assert.Equal("<text>hallo welt</text>", body.GetProperty("text").GetString());
        // Without a key, license_key is left out of the body altogether rather than sent as null.
        Assert.False(body.TryGetProperty("license_key", out _));
    }

    [Fact]
    public async Task AStoredKeyGoesWithTheRequest()
    {
        var server = new FakeServer().Reply(HttpStatusCode.OK, """{"result":"ok"}""");

        await server.Client().ImproveAsync(Request("KEY-1"));

        Assert.Equal("KEY-1", server.Requests[0].Body.GetProperty("license_key").GetString());
    }

    /// <summary>
    /// The last two rows matter most: a non-JSON body and a 200 whose result is only whitespace
    /// both count as Server errors.
    /// </summary>
    [Theory]
    [InlineData(429, """{"error":"limit_reached","message":"Used up","usage":{"words_used":50000}}""", RewriteErrorKind.LimitReached)]
    [InlineData(402, """{"error":"subscription_required"}""", RewriteErrorKind.SubscriptionRequired)]
    [InlineData(503, """{"error":"provider_unavailable"}""", RewriteErrorKind.ProviderUnavailable)]
    [InlineData(403, """{"error":"license_revoked","message":"This key was revoked."}""", RewriteErrorKind.LicenseRejected)]
    [InlineData(500, """{"error":"boom"}""", RewriteErrorKind.Server)]
    [InlineData(502, "<html>bad gateway</html>", RewriteErrorKind.Server)]
    [InlineData(200, """{"result":"   "}""", RewriteErrorKind.Server)]
    public async Task EachErrorAnswerGivesItsKind(int status, string json, RewriteErrorKind kind)
    {
        var server = new FakeServer().Reply((HttpStatusCode)status, json);

        var error = await Assert.ThrowsAsync<RewriteException>(() => server.Client().ImproveAsync(Request()));

        Assert.Equal(kind, error.Kind);
    }

    [Fact]
    public async Task TheLimitCarriesTheServersUsageAndARejectedKeyItsMessage()
    {
        // The two replies are queued in order, and both calls go through the same client.
        var server = new FakeServer()
            .Reply((HttpStatusCode)429, """{"error":"limit_reached","usage":{"words_used":50000,"words_limit":50000}}""")
            .Reply(HttpStatusCode.Forbidden, """{"error":"license_revoked","message":"This key was revoked."}""");
        var api = server.Client();

        var limit = await Assert.ThrowsAsync<RewriteException>(() => api.ImproveAsync(Request()));
        var rejected = await Assert.ThrowsAsync<RewriteException>(() => api.ImproveAsync(Request()));

        Assert.Equal(new Usage(50000, 50000), limit.Usage);
        Assert.Equal("This key was revoked.", rejected.Message);
    }

    [Fact]
    public async Task NoConnectionIsANetworkError()
    {
        // The fake handler throws HttpRequestException, which ImproveAsync has to report as a
        // Network error.
        var server = new FakeServer().Unreachable();

        var error = await Assert.ThrowsAsync<RewriteException>(() => server.Client().ImproveAsync(Request()));

        Assert.Equal(RewriteErrorKind.Network, error.Kind);
    }
}
