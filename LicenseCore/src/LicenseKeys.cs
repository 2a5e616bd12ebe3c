/*
 * Loads, exports and generates ECDSA keys shared by issuer and client. The PEM loader yields a
 * signing key and the base64 SPKI loader a verifying key, and Generate returns a PKCS#8 PEM with a
 * base64 SPKI string in the form FromPublicBase64 reads back. Callers own and dispose the returned
 * keys.
 */
using System;
using System.Security.Cryptography;

namespace License.Core
{
    /// <summary>签发端 / 客户端共用的 ECDSA 密钥工具。</summary>
    public static class LicenseKeys
    {
        /// <summary>从 PEM 私钥文件加载签名私钥（客户端无需使用）。</summary>
        public static ECDsa FromPrivatePem(string path)
        {
            var key = ECDsa.Create();
            key.ImportFromPem(System.IO.File.ReadAllText(path).AsSpan());
            return key;
        }

        /// <summary>从 Base64 编码的 SubjectPublicKeyInfo（SPKI）加载验签公钥。</summary>
        public static ECDsa FromPublicBase64(string base64)
        {
            var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(base64), out _);
            return key;
        }

        /// <summary>把公钥导出为 Base64 编码的 SubjectPublicKeyInfo（写入客户端验签代码）。</summary>
        public static string ExportPublicBase64(ECDsa key)
            => Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());

        /// <summary>生成一对 P-256 密钥（PKCS#8 私钥 PEM / Base64 编码的公钥）。公钥写入客户端；私钥另行安全保管。</summary>
        public static (string PrivatePkcs8Pem, string PublicBase64Spki) Generate()
        {
            // The curve is fixed to P-256 here, while the loaders adopt whatever curve the
            // imported key uses.
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            return (key.ExportPkcs8PrivateKeyPem(), ExportPublicBase64(key));
        }
    }
}
