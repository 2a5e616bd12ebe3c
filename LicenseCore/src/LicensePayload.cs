using System.Text.Json.Serialization;

namespace License.Core;

/// <summary>
/// 授权码内嵌的载荷。
/// <para>
/// 整个载荷经 ECDSA 签名，签发私钥不进客户端；客户端只带验签公钥。
/// </para>
/// <para>
/// JSON 属性名缩写（<c>v</c> / <c>m</c> / <c>t</c> / <c>i</c> / <c>x</c> / <c>c</c> / <c>s</c>），减少授权码长度。
/// </para>
/// </summary>
public sealed class LicensePayload
{
    /// <summary>载荷格式版本，当前为 1。</summary>
    [JsonPropertyName("v")]
    public int Version { get; set; } = 1;

    /// <summary>受保护软件机器码。</summary>
    [JsonPropertyName("m")]
    public string MachineCode { get; set; } = string.Empty;

    /// <summary>授权等级：trial / monthly / yearly / perpetual。</summary>
    [JsonPropertyName("t")]
    public string Tier { get; set; } = "perpetual";

    /// <summary>签发时间（UTC）。</summary>
    [JsonPropertyName("i")]
    public string IssuedAt { get; set; } = string.Empty;

    /// <summary>过期时间（UTC）；为空表示永久有效。</summary>
    [JsonPropertyName("x")]
    public string? ExpiresAt { get; set; } = string.Empty;

    /// <summary>
    /// JsonIgnore keeps this out of the signed bytes. Null, empty and whitespace ExpiresAt all
    /// count as perpetual. Because the default is empty, a payload issued without an expiry never
    /// expires.
    /// </summary>
    [JsonIgnore]
    public bool IsPerpetual => string.IsNullOrWhiteSpace(ExpiresAt);

    /// <summary>授权对象（客户 / 方案 / 备注）。</summary>
    [JsonPropertyName("c")]
    public string Customer { get; set; } = string.Empty;

    /// <summary>授权流水号。</summary>
    [JsonPropertyName("s")]
    public string Serial { get; set; } = string.Empty;
}
