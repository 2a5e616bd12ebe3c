/*
 * Runs the licence sync and update check against the test server. Sync replies are classified by
 * HTTP status and by the reason or result field, and the JSON request body is checked. A port with
 * nothing listening counts as unreachable, and the reported update version is compared with ours.
 */
using System.Text.Json;
using DocumentToImage.Services;
using Xunit;

namespace DocumentToImage.Tests;

public class OnlineTests
{
    /// <summary>
    /// A 200 reply carrying a ticket is Ok; without a ticket it is Unreachable with reason
    /// bad_response. A 403 takes its reason from either reason or result, and an unknown reason or
    /// an empty body means Revoked. A 400 invite result gives InviteNotLicense and a redeem URL.
    /// Any other 400 is Invalid, and when the body is not JSON the reason is invalid. A 5xx reply
    /// is Unreachable with reason http_ followed by the status.
    /// </summary>
    [Theory]
    [InlineData(200, """{"ticket":" P2T1.x.y ","email":"a@b.example","deviceCount":2,"maxDevices":5}""", SyncOutcome.Ok, null)]
    [InlineData(200, """{"confirmed":true}""", SyncOutcome.Unreachable, "bad_response")]
    [InlineData(403, """{"reason":"device_limit"}""", SyncOutcome.DeviceLimit, "device_limit")]
    [InlineData(403, """{"result":"unbound"}""", SyncOutcome.Unbound, "unbound")]
    [InlineData(403, """{"reason":"unsold"}""", SyncOutcome.Unsold, "unsold")]
    [InlineData(403, """{"reason":"refunded"}""", SyncOutcome.Revoked, "refunded")]
    [InlineData(403, "", SyncOutcome.Revoked, "revoked")]
    [InlineData(400, """{"result":"looks_like_invite_code","redeemUrl":"http://r.example/redeem"}""", SyncOutcome.InviteNotLicense, "looks_like_invite_code")]
    [InlineData(400, """{"result":"expired"}""", SyncOutcome.Invalid, "expired")]
    [InlineData(400, "oops", SyncOutcome.Invalid, "invalid")]
    [InlineData(502, "", SyncOutcome.Unreachable, "http_502")]
    public async Task Sync_reply_is_classified_by_status_and_reason(int status, string body, SyncOutcome outcome, string? reason)
    {
        using var server = new LocalServer(status, body);

        // reactivate: true must appear in the sent JSON as the reactivate flag, beside licenseKey
        // and machineCode.
        var result = await LicenseOnline.SyncAsync("P2I1.k.s", "AAAA-BBBB", reactivate: true);

        Assert.Equal(outcome, result.Outcome);
        Assert.Equal(reason, result.Reason);
        Assert.Equal("/license/sync", server.LastPath);
        var sent = JsonDocument.Parse(server.LastBody!).RootElement;
        Assert.Equal("P2I1.k.s", sent.GetProperty("licenseKey").GetString());
        Assert.Equal("AAAA-BBBB", sent.GetProperty("machineCode").GetString());
        Assert.True(sent.GetProperty("reactivate").GetBoolean());
        if (outcome == SyncOutcome.Ok)
        {
            // The spaces around the ticket in the reply are trimmed off.
            Assert.Equal("P2T1.x.y", result.Ticket);
            Assert.Equal("a@b.example", result.Email);
            Assert.Equal((2, 5), (result.DeviceCount, result.MaxDevices));
        }
        if (outcome == SyncOutcome.InviteNotLicense) Assert.Equal("http://r.example/redeem", result.RedeemUrl);
    }

    [Fact]
    public async Task Sync_with_nothing_listening_is_unreachable()
    {
        // A port just released by FreePort has no listener, so the connection is refused.
        Environment.SetEnvironmentVariable("PAGE2IMAGE_SERVER_URL", $"http://127.0.0.1:{LocalServer.FreePort()}");
        try
        {
            var result = await LicenseOnline.SyncAsync("P2I1.k.s", "M");
            Assert.Equal(SyncOutcome.Unreachable, result.Outcome);
        }
        finally
        {
            // Points the variable at a loopback address that does not answer, so later tests don't
            // reach this port.
            Environment.SetEnvironmentVariable("PAGE2IMAGE_SERVER_URL", "http://127.0.0.1:9");
        }
    }

    /// <summary>
    /// The result is UpdateAvailable only when the server says so, the latest version is newer than
    /// ours once a leading v is ignored, and downloadUrl is not empty. The same version, an empty
    /// URL or available false give UpToDate, even with 9.0.0. Text that is not JSON, or a 500
    /// reply, gives Failed.
    /// </summary>
    [Theory]
    [InlineData(200, """{"available":true,"latest":"v2.5.0","notes":"n","downloadUrl":"http://d.example/x","mandatory":false}""", UpdateStatus.UpdateAvailable)]
    [InlineData(200, """{"available":true,"latest":"2.4.0","downloadUrl":"http://d.example/x"}""", UpdateStatus.UpToDate)]
    [InlineData(200, """{"available":true,"latest":"2.5.0","downloadUrl":""}""", UpdateStatus.UpToDate)]
    [InlineData(200, """{"available":false,"latest":"9.0.0","downloadUrl":"http://d.example/x"}""", UpdateStatus.UpToDate)]
    [InlineData(200, "not json", UpdateStatus.Failed)]
    [InlineData(500, "", UpdateStatus.Failed)]
    public async Task Update_check_compares_the_server_version_with_ours(int status, string body, UpdateStatus expected)
    {
        using var server = new LocalServer(status, body);

        var result = await UpdateChecker.CheckAsync("v2.4.0");

        Assert.Equal(expected, result.Status);
        // Our version is sent exactly as given, with the v, followed by a language parameter.
        Assert.StartsWith("/api/update?version=v2.4.0&lang=", server.LastPath);
        if (expected == UpdateStatus.UpdateAvailable)
        {
            // The reported latest version loses its leading v.
            Assert.Equal("2.5.0", result.Info!.LatestVersion);
            Assert.Equal("http://d.example/x", result.Info.DownloadUrl);
        }
    }
}
