/*
 * Round-trips licence codes and activation tickets through a signing key and a verifying key. It
 * also checks that tampering, the wrong prefix, a foreign key, a malformed code or swapping one
 * token kind for the other makes verification fail.
 */
using System.Security.Cryptography;
using License.Core;
using Xunit;

namespace DocumentToImage.Tests;

public class LicenseCoreTests
{
    [Fact]
    public void Code_and_ticket_issued_with_a_generated_key_pair_verify()
    {
        // Signing with the generated PEM key and verifying with the generated Base64 key proves
        // that the two halves belong together.
        var (privatePem, publicBase64) = LicenseKeys.Generate();
        using var signer = ECDsa.Create();
        signer.ImportFromPem(privatePem);
        using var verifier = LicenseKeys.FromPublicBase64(publicBase64);

        var code = LicenseKey.Issue(signer, new LicensePayload { Customer = "a@b.example", Serial = "S-1", IssuedAt = "2026-01-01" });
        Assert.StartsWith("P2I1.", code);
        Assert.True(LicenseKey.TryVerify(code, verifier, out var payload));
        Assert.Equal("S-1", payload.Serial);
        // The payload sets no expiry, and such a code is expected to be perpetual.
        Assert.True(payload.IsPerpetual);

        var until = new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var ticket = TicketIssuer.Issue(signer, new ActivationTicket { MachineCode = "M", Serial = "S-1", ValidUntil = until, GraceUntil = until, Confirmed = true });
        Assert.True(TicketIssuer.TryVerify(ticket, verifier, out var parsed));
        // The comparison uses ToUniversalTime, so it holds whatever DateTimeKind the parsed value
        // comes back with.
        Assert.Equal(until, parsed.ValidUntil.ToUniversalTime());
        Assert.True(parsed.Confirmed);
    }

    [Fact]
    public void Tampered_wrongly_prefixed_foreign_key_and_ticket_as_code_are_refused()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var code = LicenseKey.Issue(key, new LicensePayload { Serial = "S-2" });
        var parts = code.Split('.');
        // The middle segment is decoded, its serial text is changed, and it is re-encoded while
        // the original signature is kept, so only the signature check can catch it.
        var forged = LicenseKey.Base64UrlEncode(System.Text.Encoding.UTF8.GetBytes(
            System.Text.Encoding.UTF8.GetString(LicenseKey.Base64UrlDecode(parts[1])).Replace("S-2", "S-9")));

        Assert.False(LicenseKey.TryVerify($"{parts[0]}.{forged}.{parts[2]}", key, out _));
        Assert.False(LicenseKey.TryVerify($"P2X1.{parts[1]}.{parts[2]}", key, out _));
        Assert.False(LicenseKey.TryVerify(code, other, out _));
        // The prefix and the three-part shape are right, but the parts carry no valid content.
        Assert.False(LicenseKey.TryVerify("P2I1.a.b", key, out _));

        var ticket = TicketIssuer.Issue(key, new ActivationTicket { Serial = "S-2" });
        // A ticket fails the code check and a code fails the ticket check, even under the same
        // key.
        Assert.False(LicenseKey.TryVerify(ticket, key, out _));
        Assert.False(TicketIssuer.TryVerify(code, key, out _));
    }
}
