/*
 * Issues and verifies license codes and supplies the base64url helpers that activation tickets
 * reuse. Issue signs the canonical JSON bytes of the payload and emits prefix, body and signature
 * joined by dots. TryVerify decodes both parts, checks the signature over the decoded body and
 * only then deserializes. Inspect reads the body without any check.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;

namespace License.Core
{
    /// <summary>
    /// 授权码（License Code）的编码 / 签名 / 验签。格式：<c>P2I1.&lt;base64url(载荷)&gt;.&lt;base64url(ECDSA 签名)&gt;</c>。
    /// 签名输入是序列化后的载荷（<see cref="CanonicalJson.Options" />），验签时校验同一字节。
    /// </summary>
    public static class LicenseKey
    {
        /// <summary>授权码前缀。</summary>
        public const string Prefix = "P2I1";

        /// <summary>用授权签发私钥签发授权码。</summary>
        public static string Issue(ECDsa signingKey, LicensePayload payload)
        {
            var jsonBytes = JsonSerializer.SerializeToUtf8Bytes(payload, CanonicalJson.Options);
            var signature = signingKey.SignData(jsonBytes, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

            return $"{Prefix}.{Base64UrlEncode(jsonBytes)}.{Base64UrlEncode(signature)}";
        }

        /// <summary>验证授权码签名，并一并返回载荷。</summary>
        /// <returns>签名校验通过返回 <c>true</c>；本地仍需另行核对机器码 / 过期日。</returns>
        public static bool TryVerify(string licenseKey, ECDsa publicKey, [NotNullWhen(true)] out LicensePayload? payload)
        {
            payload = null;
            if (string.IsNullOrWhiteSpace(licenseKey)) return false;

            var parts = licenseKey.Trim().Split('.');
            if (parts.Length != 3 || !string.Equals(parts[0], Prefix, StringComparison.OrdinalIgnoreCase)) return false;

            byte[] jsonBytes;
            byte[] signature;
            try
            {
                jsonBytes = Base64UrlDecode(parts[1]);
                signature = Base64UrlDecode(parts[2]);
            }
            catch
            {
                return false;
            }

            // The signature covers the raw decoded bytes, so whitespace or key order changes in
            // the body invalidate it.
            if (!publicKey.VerifyData(jsonBytes, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)) return false;

            try
            {
                payload = JsonSerializer.Deserialize<LicensePayload>(jsonBytes, CanonicalJson.Options);
            }
            catch
            {
                return false;
            }

            return payload is not null;
        }

        /// <summary>读取授权码中的载荷（调试 / 管理工具用），不校验签名。</summary>
        public static LicensePayload? Inspect(string licenseKey)
        {
            // Only the part count is checked; prefix and signature are ignored, and any decode or
            // parse error yields null.
            var parts = licenseKey.Trim().Split('.');
            if (parts.Length != 3) return null;
            try
            {
                return JsonSerializer.Deserialize<LicensePayload>(Base64UrlDecode(parts[1]), CanonicalJson.Options);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Padding is stripped and + and / become - and _, keeping the token URL-safe and its dots
        /// unambiguous; one byte 0x01 encodes as "AQ==" and is emitted as "AQ".
        /// </summary>
        public static string Base64UrlEncode(byte[] data)
            => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        public static byte[] Base64UrlDecode(string value)
        {
            var s = value.Replace('-', '+').Replace('_', '/');
            // Padding is restored from the length: remainder 2 adds "==" (so "AQ" becomes "AQ=="),
            // 3 adds "=", and 1 cannot come from whole bytes.
            s = (s.Length % 4) switch
            {
                2 => s + "==",
                3 => s + "=",
                1 => throw new FormatException("Base64Url 长度非法"),
                _ => s
            };
            // Invalid characters make this throw FormatException, which the callers catch.
            return Convert.FromBase64String(s);
        }
    }
}
