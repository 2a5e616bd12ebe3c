using System.Text.Json;
using System.Text.Json.Serialization;

namespace License.Core;

/// <summary>
/// 授权载荷与激活票共用的 JSON 规范选项。
/// <para>
/// 序列化后的字节即签名输入，选项固定不变。
/// </para>
/// </summary>
internal static class CanonicalJson
{
    /// <summary>
    /// Changing these options changes the bytes signed for new codes and tickets. Existing ones
    /// still verify, because verification checks the embedded bytes and does not re-serialize.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        // 避免 < > 等字符被转义
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        // null 也照常写入
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        WriteIndented = false
    };
}
