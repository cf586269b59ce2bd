/*
 * Sends rewrite requests to a JSON HTTP service and turns each reply into a result or a typed
 * error. ImproveAsync builds a snake_case body from a CompletionRequest and posts it through
 * PostAsync with a 60-second limit. It then maps transport failures, the HTTP status and the
 * reply's error field to a RewriteException whose Kind callers can branch on. PostAsync does not
 * throw on a non-success status or an unparseable body; it returns the status with a JSON element,
 * and ApiReply's accessors give null for missing or wrongly typed fields.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DraveRio.Core;

/// <summary>
/// Either count is null when the reply's usage object lacks it or holds a non-Int32 value.
/// </summary>
public sealed record Usage(int? WordsUsed, int? WordsLimit);

/// <summary>
/// ImproveAsync sends LicenseKey only when non-empty and ExtraInstructions only when not blank;
/// both are otherwise left out of the body.
/// </summary>
public sealed record CompletionRequest(string DeviceId, Provider Provider, string Model, string TargetLanguage, RewriteStyle Style, Tone Tone, string Text, string? LicenseKey, string? ExtraInstructions);

public sealed record CompletionResult(string Text, Usage? Usage, string? PlanType);

/// <summary>
/// Among the server error codes, only limit_reached passes Usage, so callers can show the word
/// counts beside that message.
/// </summary>
public sealed class RewriteException : Exception
{
    public RewriteException(RewriteErrorKind kind, string message, Usage? usage = null) : base(message)
    {
        Kind = kind;
        Usage = usage;
    }

    public RewriteErrorKind Kind { get; }
    public Usage? Usage { get; }
}

/// <summary>
/// Each accessor first checks that the root is an object and the property has the expected JSON
/// kind, returning null otherwise; Int also returns null for numbers that aren't Int32, e.g. 3.5 or
/// 3000000000.
/// </summary>
public sealed record ApiReply(int Status, JsonElement Json)
{
    public string? String(string name) => Json.ValueKind == JsonValueKind.Object && Json.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
    public int? Int(string name) => Json.ValueKind == JsonValueKind.Object && Json.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var v) ? v : null;
    public bool? Bool(string name) => Json.ValueKind == JsonValueKind.Object && Json.TryGetProperty(name, out var e) && e.ValueKind is JsonValueKind.True or JsonValueKind.False ? e.GetBoolean() : null;
}

public sealed class ApiClient
{
    public const string Platform = "windows";

    private readonly HttpClient _http;
    private readonly string _baseUrl;

    /// <summary>
    /// Paths start with a slash and are joined by plain concatenation, so a baseUrl ending in a
    /// slash yields a double slash.
    /// </summary>
    public ApiClient(HttpClient http, string baseUrl = "https://service.example")
    {
        _http = http;
        _baseUrl = baseUrl;
    }

    public async Task<CompletionResult> ImproveAsync(CompletionRequest r, CancellationToken ct = default)
    {
        // Style and Tone go out as lowercased enum names, e.g. Neutral becomes "neutral", and the
        // text is wrapped in text tags.
        var body = new Dictionary<string, object?>
        {
            ["device_id"] = r.DeviceId,
            ["platform"] = Platform,
            ["provider"] = Catalog.ApiName(r.Provider),
            ["model"] = r.Model,
            ["action"] = "improve",
            ["target_language"] = r.TargetLanguage,
            ["rewrite_style"] = r.Style.ToString().ToLowerInvariant(),
            ["tone"] = r.Tone.ToString().ToLowerInvariant(),
            ["text"] = "<text>" + r.Text + "</text>",
        };
        if (!string.IsNullOrEmpty(r.LicenseKey)) body["license_key"] = r.LicenseKey;
        if (!string.IsNullOrWhiteSpace(r.ExtraInstructions)) body["extra_instructions"] = r.ExtraInstructions;

        ApiReply reply;
        try
        {
            // Filters run in order: offline socket errors first, then other HTTP failures and
            // timeouts. The 60-second timeout cancels only the linked token, so its
            // TaskCanceledException passes the filter while ct is uncancelled and becomes Network.
            // Cancellation through the caller's own token is not caught.
            reply = await PostAsync("/api/ai/completion", body, TimeSpan.FromSeconds(60), ct);
        }
        catch (HttpRequestException e) when (IsOffline(e))
        {
            throw new RewriteException(RewriteErrorKind.Offline, "You're offline. Connect to the internet and try again.");
        }
        catch (Exception e) when ((e is HttpRequestException || e is TaskCanceledException) && !ct.IsCancellationRequested)
        {
            throw new RewriteException(RewriteErrorKind.Network, "Couldn't reach AI Grammatic. Check your internet connection and try again.");
        }

        // Parsed before the status check so the counts serve both a success and a limit_reached
        // error.
        var usage = ParseUsage(reply.Json);

        if (reply.Status == 200)
        {
            // A missing or whitespace-only result becomes a Server error rather than an empty
            // rewrite.
            var result = reply.String("result")?.Trim();
            if (string.IsNullOrEmpty(result))
                throw new RewriteException(RewriteErrorKind.Server, "The AI sent back an empty answer. Try again.");
            return new CompletionResult(result, usage, reply.String("plan_type"));
        }

        var error = reply.String("error");
        var message = reply.String("message");
        // A non-200 reply with no error string, such as a non-JSON body read as an empty object,
        // gets a generic Server error.
        if (error == null)
            throw new RewriteException(RewriteErrorKind.Server, "Couldn't reach the AI Grammatic server. Try again in a minute.");

        // Known codes map to their own kinds whatever the status; an unknown code with 403 becomes
        // LicenseRejected, any other unknown code Server, and the server's message is preferred
        // over fallback text except for subscription_required.
        throw error switch
        {
            "limit_reached" => new RewriteException(RewriteErrorKind.LimitReached, message ?? "That's today's limit.", usage),
            "subscription_required" => new RewriteException(RewriteErrorKind.SubscriptionRequired, "Start your 7-day free trial to rewrite with AI Grammatic."),
            "provider_unavailable" => new RewriteException(RewriteErrorKind.ProviderUnavailable, message ?? Catalog.Name(r.Provider) + " is temporarily unavailable."),
            _ when reply.Status == 403 => new RewriteException(RewriteErrorKind.LicenseRejected, message ?? error),
            _ => new RewriteException(RewriteErrorKind.Server, message ?? error),
        };
    }

    public async Task<ApiReply> PostAsync(string path, object body, TimeSpan timeout, CancellationToken ct = default)
    {
        // The linked source fires on either the caller's token or the timeout, and the same token
        // bounds sending and reading the body.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        using var response = await _http.PostAsJsonAsync(_baseUrl + path, body, cts.Token);
        var text = await response.Content.ReadAsStringAsync(cts.Token);
        JsonElement json;
        try
        {
            // Clone detaches the element from its JsonDocument so it stays valid after this method
            // returns.
            json = string.IsNullOrWhiteSpace(text) ? EmptyObject() : JsonDocument.Parse(text).RootElement.Clone();
        }
        catch (JsonException)
        {
            json = EmptyObject();
        }
        return new ApiReply((int)response.StatusCode, json);
    }

    public static bool IsOffline(HttpRequestException e)
    {
        // Only a SocketException that is the direct inner exception is examined; other codes, such
        // as ConnectionRefused, return false and end up as Network errors.
        if (e.InnerException is System.Net.Sockets.SocketException s)
        {
            switch (s.SocketErrorCode)
            {
                case System.Net.Sockets.SocketError.NetworkDown:
                case System.Net.Sockets.SocketError.NetworkUnreachable:
                case System.Net.Sockets.SocketError.HostUnreachable:
                case System.Net.Sockets.SocketError.HostNotFound:
                case System.Net.Sockets.SocketError.TryAgain:
                    return true;
            }
        }
        return false;
    }

    private static Usage? ParseUsage(JsonElement json)
    {
        int? Get(JsonElement o, string name) =>
            o.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var v) ? v : null;
        // A usage property that is absent or not an object gives null; inside it each count is
        // read separately, so words_used 120 alone yields Usage(120, null).
        if (json.ValueKind != JsonValueKind.Object || !json.TryGetProperty("usage", out var u) || u.ValueKind != JsonValueKind.Object)
            return null;
        return new Usage(Get(u, "words_used"), Get(u, "words_limit"));
    }

    /// <summary>
    /// Empty or unparseable bodies read as an object with no fields, so every accessor returns
    /// null.
    /// </summary>
    private static JsonElement EmptyObject() => JsonDocument.Parse("{}").RootElement.Clone();
}
