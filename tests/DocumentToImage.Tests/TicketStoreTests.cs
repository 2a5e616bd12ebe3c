/*
 * Exercises TicketStore's signed activation tickets, the offline credential and the per-key
 * rejection mark in the data folder that TestSetup redirects. Tickets are issued with a fresh
 * P-256 key for each test, saved, then evaluated with a key and a machine code. The constructor
 * and Dispose clear both tickets and rejection marks, so no state carries from one test to the
 * next.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using DocumentToImage.Services;
using License.Core;
using Xunit;

namespace DocumentToImage.Tests;

public class TicketStoreTests : IDisposable
{
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public TicketStoreTests()
    {
        // DeleteAll leaves the rejection mark in place (see the last test), so both calls are
        // needed.
        TicketStore.DeleteAll();
        TicketStore.ClearRejected();
    }

    public void Dispose()
    {
        TicketStore.DeleteAll();
        TicketStore.ClearRejected();
        _key.Dispose();
    }

    private void Save(bool confirmed, int validDays, int graceDays, string machine = "MACHINE-1")
    {
        var now = DateTime.UtcNow;
        // All times are relative to now, so the validDays and graceDays arguments decide which
        // deadlines have already passed.
        TicketStore.SaveTicket(TicketIssuer.Issue(_key, new ActivationTicket
        {
            MachineCode = machine,
            Serial = "S",
            ServerTimeUtc = now,
            ValidUntil = now.AddDays(validDays),
            GraceUntil = now.AddDays(graceDays),
            Confirmed = confirmed,
        }));
    }

    /// <summary>
    /// A confirmed ticket stays Active even with both deadlines past. An unconfirmed one is Active
    /// before ValidUntil, in Grace until GraceUntil, then Expired.
    /// </summary>
    [Theory]
    [InlineData(true, -10, -5, TicketVerdict.Active, true)]
    [InlineData(false, 10, 20, TicketVerdict.Active, false)]
    [InlineData(false, -1, 20, TicketVerdict.Grace, false)]
    [InlineData(false, -20, -1, TicketVerdict.Expired, false)]
    public void Ticket_verdict_follows_confirmation_and_its_two_deadlines(bool confirmed, int validDays, int graceDays, TicketVerdict verdict, bool isConfirmed)
    {
        Save(confirmed, validDays, graceDays);

        var eval = TicketStore.Evaluate(_key, "MACHINE-1");

        Assert.NotNull(eval);
        Assert.Equal(verdict, eval.Verdict);
        Assert.Equal(isConfirmed, eval.Confirmed);
    }

    [Fact]
    public void Ticket_for_another_machine_or_signed_by_another_key_counts_as_none()
    {
        Save(true, 10, 20, machine: "OTHER");
        // A ticket for another machine code, or one checked with a key that did not sign it,
        // yields null instead of a verdict.
        Assert.Null(TicketStore.Evaluate(_key, "MACHINE-1"));

        using var foreign = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Assert.Null(TicketStore.Evaluate(foreign, "OTHER"));
        Assert.NotNull(TicketStore.Evaluate(_key, "OTHER"));
    }

    [Theory]
    [InlineData(0, TicketVerdict.Active)]
    [InlineData(29, TicketVerdict.Active)]
    [InlineData(31, TicketVerdict.Grace)]
    [InlineData(59, TicketVerdict.Grace)]
    [InlineData(61, TicketVerdict.Expired)]
    public void Offline_credential_is_active_30_days_then_grace_30_days(int daysAgo, TicketVerdict verdict)
    {
        TicketStore.EnsureOfflineCredential("KEY-A");
        var path = Path.Combine(AppPaths.DataRoot, "license.offline");
        var json = JsonNode.Parse(SecureLocalStore.Read(path)!)!;
        // Backdating activated_at in the stored file sets the credential's age. The cases sit on
        // both sides of the 30- and 60-day edges without landing on them.
        json["activated_at"] = DateTime.UtcNow.AddDays(-daysAgo);
        SecureLocalStore.Write(path, json.ToJsonString());

        // Calling it again for the same key does not restart the countdown.
        TicketStore.EnsureOfflineCredential("KEY-A");

        Assert.Equal(verdict, TicketStore.EvaluateOffline("KEY-A")!.Verdict);
        // EvaluateOffline returns null for a key the credential was not made for.
        Assert.Null(TicketStore.EvaluateOffline("KEY-B"));
    }

    [Fact]
    public void Rejection_mark_belongs_to_one_key_and_keeps_its_reason()
    {
        TicketStore.MarkRejected("KEY-A", "unbound");

        Assert.True(TicketStore.IsRejected("KEY-A"));
        Assert.False(TicketStore.IsRejected("KEY-B"));
        Assert.Equal("unbound", TicketStore.GetRejectedReason("KEY-A"));
        Assert.Null(TicketStore.GetRejectedReason("KEY-B"));
        // unbound and unsold can heal offline; revoked and a null reason cannot.
        Assert.True(RejectReason.CanSelfHealOffline("unbound"));
        Assert.True(RejectReason.CanSelfHealOffline("unsold"));
        Assert.False(RejectReason.CanSelfHealOffline("revoked"));
        Assert.False(RejectReason.CanSelfHealOffline(null));

        TicketStore.MarkRejected("KEY-B", "revoked");
        // Only one mark is kept: marking KEY-B replaces KEY-A's mark.
        Assert.False(TicketStore.IsRejected("KEY-A"));

        TicketStore.DeleteAll();
        Assert.True(TicketStore.IsRejected("KEY-B"));
        TicketStore.ClearRejected();
        Assert.False(TicketStore.IsRejected("KEY-B"));
    }
}
