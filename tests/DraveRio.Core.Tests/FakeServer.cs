using System.Net;
using System.Text;
using System.Text.Json;

namespace DraveRio.Core.Tests;

/// The web API as the tests set it: each request gets the next queued reply (status and JSON),
/// or a failure to connect; every request is kept for the test to read.
internal sealed class FakeServer : HttpMessageHandler
{
    /// <summary>
    /// A null entry stands for a server that can't be reached.
    /// </summary>
    private readonly Queue<(HttpStatusCode Status, string Json)?> replies = new();

    public List<(string Path, JsonElement Body)> Requests { get; } = new();

    public FakeServer Reply(HttpStatusCode status, string json)
    {
        replies.Enqueue((status, json));
        return this;
    }

    public FakeServer Unreachable()
    {
        replies.Enqueue(null);
        return this;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The body is read and recorded before a reply is picked, so a failed connection still
        // shows up in Requests; every request must carry a JSON body or Parse throws.
        var body = await request.Content!.ReadAsStringAsync(ct);
        Requests.Add((request.RequestUri!.AbsolutePath, JsonDocument.Parse(body).RootElement.Clone()));
        // Dequeue throws once the queue is empty, so a test must queue one reply for each request
        // it expects.
        if (replies.Dequeue() is not { } reply)
        {
            throw new HttpRequestException("connection refused");
        }

        return new HttpResponseMessage(reply.Status) { Content = new StringContent(reply.Json, Encoding.UTF8, "application/json") };
    }

    /// <summary>
    /// Tests compare only AbsolutePath, so the host here never matters.
    /// </summary>
    public ApiClient Client() => new(new HttpClient(this), "https://api.test");
}

/// A LicenseService over the fake server and a licence file in a temporary folder, as AppServices joins them.
internal sealed class LicenseFixture : IDisposable
{
    /// <summary>
    /// Each fixture gets its own temporary folder, and Dispose deletes it.
    /// </summary>
    public readonly string Folder = Directory.CreateTempSubdirectory("draverio-tests-").FullName;
    public readonly FakeServer Server = new();

    public string Path => System.IO.Path.Combine(Folder, "license.json");

    /// <summary>
    /// A new JsonFile on every access, so Load reads what is on disk now.
    /// </summary>
    public JsonFile<LicenseData> File => new(Path);

    /// A stored key whose licence has expired: the check stays in force.
    public void StoreExpiredKey(string key = "KEY-1") => File.Save(new LicenseData
    {
        Key = key,
        PlanType = "premium",
        LastOnlineCheck = DateTimeOffset.UtcNow.AddDays(-40),
        ExpiresAt = DateTimeOffset.UtcNow.AddDays(-10),
    });

    /// <summary>
    /// Each call builds a fresh service, so a test can see what a new start reads from the file.
    /// </summary>
    public LicenseService Service() => new(Server.Client(), File, "DEVICE-1");

    public void Dispose() => Directory.Delete(Folder, recursive: true);
}
