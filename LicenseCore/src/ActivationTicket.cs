/*
 * Defines the signed activation ticket body and the static helpers that issue and check it. Issue
 * stamps the three timestamps as UTC, serializes the ticket with the shared canonical JSON
 * options, signs those exact bytes with ECDSA over SHA-256, and joins prefix, encoded body and
 * encoded signature with dots. TryVerify reverses the steps and checks the signature before it
 * parses anything. Encoding comes from LicenseKey, so ticket and license code share one base64url
 * scheme.
 */
using System.Text.Json.Serialization;

namespace License.Core;

/// <summary>
/// 激活票（v0.8 起）。联网激活成功后由服务端用验活 ECC 私钥签发，客户端用验活公钥（写死在
/// 客户端里）验签后按它放行。它把"在线激活 = 持续有效"钉死，并用 <see cref="MachineCode" /> +
/// <see cref="Serial" /> 绑定机器与授权。
/// </summary>
public sealed class ActivationTicket
{
    /// <summary>机器码（与本机核对，防票被搬到别的机器）。缩写后的 JSON。</summary>
    [JsonPropertyName("m")]
    public string MachineCode { get; set; } = string.Empty;

    /// <summary>授权流水号（与本地授权流水号核对，防换授权码）。</summary>
    [JsonPropertyName("s")]
    public string Serial { get; set; } = string.Empty;

    /// <summary>服务端时间下此票有效（正常信任窗口）。</summary>
    [JsonPropertyName("v")]
    public DateTime ValidUntil { get; set; }

    /// <summary>服务端时间到此为止：再往后则视为离线过久 / 本机时间被调回，需重新联网激活。</summary>
    [JsonPropertyName("g")]
    public DateTime GraceUntil { get; set; }

    /// <summary>签发时的服务端时间（UTC）。</summary>
    [JsonPropertyName("t")]
    public DateTime ServerTimeUtc { get; set; }

    /// <summary>服务端是否把记录确认到位（写库成功）。</summary>
    [JsonPropertyName("c")]
    public bool Confirmed { get; set; }
}

/// <summary>
/// 激活票签发 / 验签。格式与激活码同形：<c>P2T1.&lt;base64url(票 JSON)&gt;.&lt;base64url(ECDSA 签名)&gt;</c>。
/// 公钥可用 <see cref="LicenseKeys.FromPublicBase64" /> 加载。
/// </summary>
public static class TicketIssuer
{
    /// <summary>激活票前缀。</summary>
    public const string Prefix = "P2T1";

    /// <summary>签发激活票。</summary>
    public static string Issue(System.Security.Cryptography.ECDsa signingKey, ActivationTicket ticket)
    {
        // Issue changes the caller's ticket in place; a value whose Kind is Unspecified is treated
        // as local time and shifted, and SpecifyKind makes the serializer write it as UTC.
        ticket.ServerTimeUtc = DateTime.SpecifyKind(ticket.ServerTimeUtc.ToUniversalTime(), DateTimeKind.Utc);
        ticket.ValidUntil = DateTime.SpecifyKind(ticket.ValidUntil.ToUniversalTime(), DateTimeKind.Utc);
        ticket.GraceUntil = DateTime.SpecifyKind(ticket.GraceUntil.ToUniversalTime(), DateTimeKind.Utc);

        // These bytes are both the signed input and the embedded body, so the verifier checks
        // exactly what was signed rather than a re-serialization.
        var json = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(ticket, CanonicalJson.Options);
        // The P1363 format gives fixed-length r||s (64 bytes on P-256) instead of DER; TryVerify
        // must pass the same format or every signature fails.
        var signature = signingKey.SignData(json, System.Security.Cryptography.HashAlgorithmName.SHA256,
            System.Security.Cryptography.DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

        return $"{Prefix}.{LicenseKey.Base64UrlEncode(json)}.{LicenseKey.Base64UrlEncode(signature)}";
    }

    /// <summary>验证激活票并读取票体（无授权逻辑，由客户端另外比对机器 / 流水号 / 时间）。</summary>
    public static bool TryVerify(string? ticket, System.Security.Cryptography.ECDsa publicKey,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out ActivationTicket? result)
    {
        result = null;
        if (string.IsNullOrWhiteSpace(ticket)) return false;

        // Surrounding whitespace is tolerated; an extra or missing dot gives a part count other
        // than 3 and fails, and the prefix match ignores case.
        var parts = ticket.Trim().Split('.');
        if (parts.Length != 3 || !string.Equals(parts[0], Prefix, StringComparison.OrdinalIgnoreCase)) return false;

        byte[] json;
        byte[] signature;
        // A malformed base64url part throws FormatException, which becomes a plain false.
        try
        {
            json = LicenseKey.Base64UrlDecode(parts[1]);
            signature = LicenseKey.Base64UrlDecode(parts[2]);
        }
        catch { return false; }

        // The signature is checked before deserializing, so unsigned JSON is never parsed.
        if (!publicKey.VerifyData(json, signature, System.Security.Cryptography.HashAlgorithmName.SHA256,
                System.Security.Cryptography.DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            return false;

        try
        {
            result = System.Text.Json.JsonSerializer.Deserialize<ActivationTicket>(json, CanonicalJson.Options);
        }
        catch { return false; }
        // Deserialize returns null for a body of JSON null, which is reported as failure.
        return result is not null;
    }

    /// <summary>永久有效的过期日。</summary>
    public static readonly DateTime Perpetual = new(2099, 12, 31, 0, 0, 0, DateTimeKind.Utc);
}
