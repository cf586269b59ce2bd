using System.Net;

namespace DraveRio.Core.Tests;

public class LicenseServiceTests : IDisposable
{
    private readonly LicenseFixture fixture = new();

    public void Dispose() => fixture.Dispose();

    [Fact]
    public async Task ActivationSendsTheKeyAndStoresNothingTheServerRefuses()
    {
        fixture.Server.Reply(HttpStatusCode.OK, """{"valid":false,"error":"Invalid license key"}""");
        var license = fixture.Service();

        // Spaces around the key are trimmed before sending, as the body shows.
        var result = await license.ActivateAsync("  KEY-9  ");

        Assert.Equal(ActivationOutcome.InvalidKey, result.Outcome);
        Assert.Equal("Invalid license key", result.Message);
        var (path, body) = Assert.Single(fixture.Server.Requests);
        Assert.Equal("/api/verify-license", path);
        Assert.Equal("KEY-9", body.GetProperty("licenseKey").GetString());
        Assert.Equal("DEVICE-1", body.GetProperty("deviceId").GetString());
        Assert.Null(license.Key);
        Assert.Equal(PlanKind.None, license.State.Kind);
        // A refused key leaves no licence file behind.
        Assert.False(File.Exists(fixture.Path));
    }

    [Fact]
    public async Task EachFailedActivationGivesItsOutcomeAndMessage()
    {
        // Only three replies for four calls: the empty key never asks the server, so these line up
        // with the last three calls.
        fixture.Server
            .Reply(HttpStatusCode.OK, """{"valid":false,"error":"License is active on another device"}""")
            .Reply(HttpStatusCode.InternalServerError, "{}")
            .Unreachable();
        var license = fixture.Service();

        var empty = await license.ActivateAsync("   ");
        var elsewhere = await license.ActivateAsync("KEY-9");
        var http = await license.ActivateAsync("KEY-9");
        var offline = await license.ActivateAsync("KEY-9");

        Assert.Equal((ActivationOutcome.EmptyKey, "Paste your license key first."), (empty.Outcome, empty.Message));
        // The server's refusal naming another device becomes DeviceConflict with the app's own
        // wording.
        Assert.Equal((ActivationOutcome.DeviceConflict, "This license is already active on another PC."), (elsewhere.Outcome, elsewhere.Message));
        // A non-success status is reported with its HTTP code.
        Assert.Equal((ActivationOutcome.NetworkError, "Couldn't check the license: the server answered HTTP 500."), (http.Outcome, http.Message));
        Assert.Equal((ActivationOutcome.NetworkError, "Couldn't check the license: no connection to draverio.com."), (offline.Outcome, offline.Message));
        Assert.Equal(3, fixture.Server.Requests.Count); // an empty key never reaches the server
        Assert.Null(license.Key);
        Assert.False(File.Exists(fixture.Path));
    }

    [Fact]
    public async Task ReverifyForgetsAKeyTheServerNoLongerAccepts()
    {
        // An expired key makes reverification due, so ReverifyAsync really calls the server.
        fixture.StoreExpiredKey();
        fixture.Server.Reply(HttpStatusCode.OK, """{"valid":false,"error":"Subscription expired"}""");
        var license = fixture.Service();
        LicenseEnded? ended = null;
        license.Ended += e => ended = e;

        await license.ReverifyAsync();

        Assert.Null(license.Key);
        // Reading the file again shows the key is gone from disk as well as from memory.
        Assert.Null(fixture.File.Load().Key);
        Assert.Equal("Your subscription has ended", ended?.Title);
        Assert.False(ended!.MovedToAnotherComputer);
    }

    [Fact]
    public async Task ReverifySaysWhenTheLicenseMovedAndKeepsItWhenOffline()
    {
        fixture.StoreExpiredKey();
        // Order matters: the first reverify finds no server, and the second gets the refusal.
        fixture.Server.Unreachable().Reply(HttpStatusCode.OK, """{"valid":false,"error":"Active on another device"}""");
        var license = fixture.Service();
        var ended = new List<LicenseEnded>();
        license.Ended += ended.Add;

        // Being offline neither forgets the key nor raises Ended.
        await license.ReverifyAsync();
        Assert.Equal("KEY-1", license.Key);
        Assert.Empty(ended);

        await license.ReverifyAsync();
        Assert.Null(license.Key);
        Assert.True(Assert.Single(ended).MovedToAnotherComputer);
        Assert.Equal("Your license is now active on another PC", ended[0].Title);
    }

    [Fact]
    public async Task TransferEmailsTheOwnerOrActivatesOrFails()
    {
        fixture.Server
            .Reply(HttpStatusCode.OK, """{"status":"email_sent","email":"a@b.test"}""")
            .Reply(HttpStatusCode.OK, """{"status":"transferred"}""")
            .Reply(HttpStatusCode.BadRequest, "{}")
            .Unreachable();
        var license = fixture.Service();

        // The padded key checks trimming on the transfer path too.
        var email = await license.RequestTransferAsync(" KEY-1 ");
        var now = await license.RequestTransferAsync("KEY-1");
        var refused = await license.RequestTransferAsync("KEY-1");
        var offline = await license.RequestTransferAsync("KEY-1");

        Assert.Equal("/api/license/transfer", fixture.Server.Requests[0].Path);
        Assert.Equal("KEY-1", fixture.Server.Requests[0].Body.GetProperty("licenseKey").GetString());
        Assert.Equal(TransferOutcome.EmailSent, email.Outcome);
        // The message names the address the server returned.
        Assert.Contains("a@b.test", email.Message);
        Assert.Equal(TransferOutcome.ActivateNow, now.Outcome);
        Assert.Equal((TransferOutcome.Failed, "Couldn't start the move (HTTP 400)."), (refused.Outcome, refused.Message));
        Assert.Equal(TransferOutcome.Failed, offline.Outcome);
    }

    [Fact]
    public async Task InviteReadsTheReplyOnlyWithAKey()
    {
        // With no key stored there is no request, and the result is null.
        var license = fixture.Service();
        Assert.Null(await license.GetInviteAsync());
        Assert.Empty(fixture.Server.Requests);

        fixture.StoreExpiredKey();
        fixture.Server.Reply(HttpStatusCode.OK, """{"link":"https://x.test/r/abc","friends":2,"paying":1,"months":1}""");

        // A fresh service loads the key that was just stored.
        var invite = await fixture.Service().GetInviteAsync();

        Assert.Equal(new InviteInfo("https://x.test/r/abc", 2, 1, 1), invite);
        Assert.Equal("/api/invite", fixture.Server.Requests[0].Path);
    }

    [Fact]
    public void StatsLineCountsWhatConverted()
    {
        // Singular and plural follow the counts, a zero paying count is dropped, and all zeros
        // give no line.
        Assert.Equal("2 friends joined · 1 subscribed · 1 free month earned", new InviteInfo("l", 2, 1, 1).StatsLine);
        Assert.Equal("1 friend joined · 3 free months earned", new InviteInfo("l", 1, 0, 3).StatsLine);
        Assert.Null(new InviteInfo("l", 0, 0, 0).StatsLine);
    }

    [Fact]
    public async Task DeviceRegistersOnceAndTakesAPremiumPlan()
    {
        fixture.Server.Reply(HttpStatusCode.OK, """{"plan_type":"premium"}""");
        var license = fixture.Service();

        await license.RegisterDeviceIfNeededAsync();
        // The second call sends nothing once the device is registered.
        await license.RegisterDeviceIfNeededAsync();

        Assert.Equal("/api/device/register", Assert.Single(fixture.Server.Requests).Path);
        // A fresh service reads the premium plan from the saved file.
        Assert.Equal(PlanKind.Premium, fixture.Service().State.Kind);
    }

    [Fact]
    public async Task AFailedRegistrationIsTriedAgain()
    {
        // The first attempt fails with 500, and the retry succeeds with no plan in the reply,
        // hence PlanKind.None.
        fixture.Server.Reply(HttpStatusCode.InternalServerError, "{}").Reply(HttpStatusCode.OK, "{}");
        var license = fixture.Service();

        await license.RegisterDeviceIfNeededAsync();
        await license.RegisterDeviceIfNeededAsync();

        Assert.Equal(2, fixture.Server.Requests.Count);
        Assert.True(license.Data.DeviceRegistered);
        Assert.Equal(PlanKind.None, license.State.Kind);
    }

    [Fact]
    public void ServerPlanAppliesOnlyWithoutAKey()
    {
        var license = fixture.Service();
        license.ApplyServerPlan("premium");
        Assert.Equal(PlanKind.Premium, license.State.Kind);
        // Without a key, each server plan replaces the last, including "none".
        license.ApplyServerPlan("none");
        Assert.Equal(PlanKind.None, license.State.Kind);

        fixture.StoreExpiredKey();
        var keyed = fixture.Service();
        // With a stored key the server plan is ignored, and the state stays Expired.
        keyed.ApplyServerPlan("premium");
        Assert.Equal(PlanKind.Expired, keyed.State.Kind);
    }

    [Fact]
    public async Task ReleaseFreesTheSeatAndForgetsTheKey()
    {
        fixture.StoreExpiredKey();
        fixture.Server.Reply(HttpStatusCode.OK, "{}");
        var license = fixture.Service();
        var changed = 0;
        // Counts Changed so the test can show it fires exactly once.
        license.Changed += () => changed++;

        var (ok, error) = await license.ReleaseAsync();

        Assert.True(ok);
        Assert.Null(error);
        var (path, body) = Assert.Single(fixture.Server.Requests);
        Assert.Equal("/api/license/release", path);
        Assert.Equal("KEY-1", body.GetProperty("licenseKey").GetString());
        Assert.Equal("DEVICE-1", body.GetProperty("deviceId").GetString());
        Assert.Null(license.Key);
        Assert.Null(fixture.File.Load().Key);
        Assert.Equal(1, changed);
    }

    [Fact]
    public async Task ARefusedOrUnreachableReleaseKeepsTheKey()
    {
        fixture.StoreExpiredKey();
        // Three failures: a 403 passes on the server's error text, a 500 with an empty body falls
        // back to wording with the status, and no connection gives its own text.
        fixture.Server.Reply(HttpStatusCode.Forbidden, """{"error":"Not your device"}""").Reply(HttpStatusCode.InternalServerError, "").Unreachable();
        var license = fixture.Service();

        Assert.Equal((false, "Not your device"), await license.ReleaseAsync());
        Assert.Equal((false, "Couldn't deactivate (HTTP 500)."), await license.ReleaseAsync());
        Assert.Equal((false, "Couldn't reach draverio.com. Check your connection and try again."), await license.ReleaseAsync());
        // After all three failures the key is kept both in memory and on disk.
        Assert.Equal("KEY-1", license.Key);
        Assert.Equal("KEY-1", fixture.File.Load().Key);
    }
}
