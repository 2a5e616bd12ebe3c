/*
 * Keeps license state on disk through SecureLocalStore under AppPaths.DataRoot, with one file each
 * for a signed ticket, an offline fallback credential, a snapshot of the last rejection and the
 * last synced account email. Evaluate verifies the stored ticket with a public key and turns its
 * confirmation flag and deadlines into a TicketEval. EvaluateOffline builds the same kind of
 * verdict from a stored activation time instead of a signature. Offline and rejection records are
 * tied to a license key by a truncated SHA-256 fingerprint, so a record written for one key does
 * not match another. UpdateChecker queries the server's update endpoint and uses VersionUtil to
 * decide whether the reported version is newer than the running one.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using DocumentToImage.Models;
using License.Core;

namespace DocumentToImage.Services;

/// <summary>
/// 授权票据的本机存储：在线票据 / 离线兜底 / 最近一次"被拒"记录 / 上次同步的账号邮箱。
/// 全部走 <see cref="SecureLocalStore"/>。
///
/// 三类票据：
/// <list type="bullet">
///   <item><description><c>license.ticket</c> —— 在线验签通过的那一张（签名票据，带确认状态）。</description></item>
///   <item><description><c>license.offline</c> —— 离线兜底凭据：记"首次离线激活时间"，之后按天数倒计时（不验签）。</description></item>
///   <item><description><c>license.rejected</c> —— 最近一次"被拒"的快照，让客户端离线时也能回该状态。</description></item>
/// </list>
///
/// 判定规则：
///   - 票据：已确认 → Active；ValidUntil 内 → Active（待确认）；GraceUntil 内 → Grace；之后 Expired。
///   - 离线：激活后 30 天内 Active，再往后 30 天 Grace，之后 Expired。
/// </summary>
public static class TicketStore
{
    /// <summary>离线兜底的"正常使用"天数——激活后这么多天仍可离线使用。</summary>
    public const int OfflineActiveDays = 30;
    /// <summary>离线兜底的"优雅期"天数——OfflineActiveDays 之后这么多天内判为 Grace，之后判为过期。</summary>
    public const int OfflineGraceDays  = 30;

    // 文件落在 AppPaths.DataRoot
    private static string Dir => AppPaths.DataRoot;
    /// <summary>
    /// All four paths are rebuilt from DataRoot on every access, so they follow whatever that
    /// property returns at call time.
    /// </summary>
    private static string TicketPath => Path.Combine(Dir, "license.ticket");
    private static string OfflinePath => Path.Combine(Dir, "license.offline");
    private static string RejectedPath => Path.Combine(Dir, "license.rejected");
    private static string EmailPath => Path.Combine(Dir, "license.email");

    /// <summary>
    /// Returns null when nothing is stored. The trim here matches the trim in SaveTicket, so
    /// TryVerify receives the ticket without surrounding whitespace.
    /// </summary>
    public static string? ReadTicket() => SecureLocalStore.Read(TicketPath)?.Trim();

    /// <summary>
    /// Passes through the bool from SecureLocalStore.Write, so a caller can tell whether the save
    /// succeeded.
    /// </summary>
    public static bool SaveTicket(string ticket) => SecureLocalStore.Write(TicketPath, ticket.Trim());

    public static void DeleteTicket() => SecureLocalStore.Delete(TicketPath);

    // ---------- 票据判定 ----------

    /// <summary>
    /// 用公钥验本地票据，结合当前时间决定能否离线免网使用。票据无效 / 验签失败 / 机器码不符返回 null。
    /// 已确认 → Active（Confirmed=true）；ValidUntil 内 → Active（Confirmed=false）；GraceUntil 内 → Grace；之后 Expired。
    /// </summary>
    public static TicketEval? Evaluate(ECDsa publicKey, string? localMachineCode = null)
    {
        var ticket = ReadTicket();
        if (string.IsNullOrWhiteSpace(ticket)) return null;
        // A failed verification and a null payload are both treated like a missing ticket: the
        // method returns null instead of throwing.
        if (!TicketIssuer.TryVerify(ticket, publicKey, out var t) || t is null)
        {
            DebugLog.Write("[授权] 票据验签失败，视为无票据");
            return null;
        }
        // 机器码本地校验：票据绑定的机器码与本机不同，说明被拷到别的机器，丢弃。
        // 本机机器码为空时跳过此步。
        if (!string.IsNullOrWhiteSpace(localMachineCode)
            && !string.IsNullOrWhiteSpace(t.MachineCode)
            && !string.Equals(t.MachineCode, localMachineCode, StringComparison.Ordinal))
        {
            DebugLog.Write("[授权] 票据机器码与本机不一致，视为无票据");
            return null;
        }

        // Confirmed is checked before any time comparison, so a confirmed ticket stays Active even
        // after ValidUntil and GraceUntil have passed. For example, an unconfirmed ticket whose
        // ValidUntil was 10 days ago and whose GraceUntil is 5 days ahead returns Grace, with
        // GraceUntil as the reported deadline.
        var now = DateTime.UtcNow;
        if (t.Confirmed)
            return new TicketEval(TicketVerdict.Active, true, t.ValidUntil);
        if (now < t.ValidUntil)
            return new TicketEval(TicketVerdict.Active, false, t.ValidUntil);          // 有效期内，待确认
        if (now < t.GraceUntil)
            return new TicketEval(TicketVerdict.Grace, false, t.GraceUntil);           // 按 Grace 放行
        return new TicketEval(TicketVerdict.Expired, false, t.GraceUntil);             // 票据级过期
    }

    /// <summary>从本地票据（验签通过后）读出绑定的机器码；无票据或验签失败返回空串。</summary>
    public static string TicketMachineCode(ECDsa publicKey)
    {
        var ticket = ReadTicket();
        if (string.IsNullOrWhiteSpace(ticket)) return string.Empty;
        // Does its own read and verification, independent of Evaluate, with no machine-code
        // comparison and no time check. A correctly signed but expired ticket therefore still
        // yields its machine code.
        return TicketIssuer.TryVerify(ticket, publicKey, out var t) && t is not null
            ? t.MachineCode
            : string.Empty;
    }

    // ---------- 离线兜底 ----------

    private sealed class OfflineCredential
    {
        /// <summary>
        /// Set from DateTime.UtcNow in EnsureOfflineCredential and compared against DateTime.UtcNow
        /// in EvaluateOffline.
        /// </summary>
        [JsonPropertyName("activated_at")] public DateTime ActivatedAtUtc { get; set; }
        /// <summary>
        /// If this value is empty, for example because a record has no key_fp, EvaluateOffline
        /// skips the key match.
        /// </summary>
        [JsonPropertyName("key_fp")] public string KeyFingerprint { get; set; } = string.Empty;
    }

    /// <summary>记下离线激活时间（只记一次；换了激活码则重置）。</summary>
    public static void EnsureOfflineCredential(string licenseKey)
    {
        try
        {
            // When the stored fingerprint matches, the method returns early and keeps the original
            // activation time, so repeated calls with the same key do not extend the offline
            // window. A different key, a missing file or an unreadable record causes a fresh
            // credential with the current time to be written, which restarts the 30 + 30 day
            // count.
            var existing = ReadOfflineCredential();
            var fp = Fingerprint(licenseKey);
            if (existing is not null && string.Equals(existing.KeyFingerprint, fp, StringComparison.Ordinal)) return;
            var c = new OfflineCredential { KeyFingerprint = fp, ActivatedAtUtc = DateTime.UtcNow };
            // The result of Write is ignored. Exceptions from any step, including a null key in
            // Fingerprint, are caught and logged, so this method does not throw.
            SecureLocalStore.Write(OfflinePath, JsonSerializer.Serialize(c));
        }
        catch (Exception ex) { DebugLog.Write("[授权] 写入离线凭据失败: " + ex.Message); }
    }

    /// <summary>用离线凭据（激活时间）算出"30 天正常 + 30 天优雅期"下的当前状态（客户端离线兜底）。</summary>
    public static TicketEval? EvaluateOffline(string licenseKey)
    {
        try
        {
            var c = ReadOfflineCredential();
            if (c is null) return null;
            // A matching fingerprint passes this check, and so does an empty stored fingerprint;
            // only a non-empty fingerprint for a different key returns null.
            if (!string.IsNullOrEmpty(c.KeyFingerprint)
                && !string.Equals(c.KeyFingerprint, Fingerprint(licenseKey), StringComparison.Ordinal))
                return null;
            // Example: with activation on day 0, the result is Active until day 30 (reporting
            // normalUntil), Grace from day 30 to day 60, and Expired from day 60 on (both
            // reporting graceUntil). Confirmed is always false on this path.
            var normalUntil = c.ActivatedAtUtc.AddDays(OfflineActiveDays);
            var graceUntil = normalUntil.AddDays(OfflineGraceDays);
            var now = DateTime.UtcNow;
            if (now < normalUntil) return new TicketEval(TicketVerdict.Active, false, normalUntil);
            if (now < graceUntil) return new TicketEval(TicketVerdict.Grace, false, graceUntil);
            return new TicketEval(TicketVerdict.Expired, false, graceUntil);
        }
        catch (Exception ex) { DebugLog.Write("[授权] 读取离线凭据失败: " + ex.Message); return null; }
    }

    // ---------- 被拒记录 ----------

    private sealed class RejectedCredential
    {
        [JsonPropertyName("at")] public DateTime AtUtc { get; set; }
        [JsonPropertyName("key_fp")] public string KeyFingerprint { get; set; } = string.Empty;
        [JsonPropertyName("reason")] public string? Reason { get; set; }
    }

    /// <summary>
    /// Overwrites any earlier record, so only the latest rejection is kept, whichever key it
    /// belonged to. A blank key is ignored and nothing is written.
    /// </summary>
    public static void MarkRejected(string licenseKey, string? reason)
    {
        if (string.IsNullOrWhiteSpace(licenseKey)) return;
        try
        {
            var r = new RejectedCredential { KeyFingerprint = Fingerprint(licenseKey), AtUtc = DateTime.UtcNow, Reason = reason };
            SecureLocalStore.Write(RejectedPath, JsonSerializer.Serialize(r));
        }
        catch (Exception ex) { DebugLog.Write("[授权] 写入拒绝记录失败: " + ex.Message); }
    }

    /// <summary>
    /// Returns true only when a record exists and its fingerprint equals this key's. A record for
    /// another key, a blank key or an unreadable record all give false.
    /// </summary>
    public static bool IsRejected(string licenseKey)
    {
        if (string.IsNullOrWhiteSpace(licenseKey)) return false;
        try
        {
            var raw = SecureLocalStore.Read(RejectedPath);
            if (raw is null) return false;
            // With the case-insensitive options, the JSON names from the JsonPropertyName
            // attributes match regardless of letter case.
            var r = JsonSerializer.Deserialize<RejectedCredential>(raw, Json);
            return r is not null && string.Equals(r.KeyFingerprint, Fingerprint(licenseKey), StringComparison.Ordinal);
        }
        catch (Exception ex) { DebugLog.Write("[授权] 读取拒绝记录失败: " + ex.Message); return false; }
    }

    /// <summary>读出最近一次"被拒"记录的原因文案（无记录 / 指纹不匹配 / 无原因时返回 null）。</summary>
    public static string? GetRejectedReason(string licenseKey)
    {
        if (string.IsNullOrWhiteSpace(licenseKey)) return null;
        try
        {
            var raw = SecureLocalStore.Read(RejectedPath);
            if (raw is null) return null;
            var r = JsonSerializer.Deserialize<RejectedCredential>(raw, Json);
            if (r is null || !string.Equals(r.KeyFingerprint, Fingerprint(licenseKey), StringComparison.Ordinal)) return null;
            // A whitespace-only reason is returned as null, so callers see a single "no reason"
            // value.
            return string.IsNullOrWhiteSpace(r.Reason) ? null : r.Reason;
        }
        catch (Exception ex) { DebugLog.Write("[授权] 读取拒绝记录失败: " + ex.Message); return null; }
    }

    public static void ClearRejected() => SecureLocalStore.Delete(RejectedPath);

    /// <summary>清掉本机票据、账号邮箱与离线凭据。</summary>
    public static void DeleteAll()
    {
        // The rejection record is not removed here; ClearRejected has to be called separately to
        // drop it.
        DeleteTicket();
        DeleteSyncedEmail();
        SecureLocalStore.Delete(OfflinePath);
    }

    /// <summary>
    /// 保存上次验证成功的账号邮箱；传入空值时删除已保存的邮箱。
    /// </summary>
    public static void SaveSyncedEmail(string? email)
    {
        // A null, empty or whitespace email deletes the stored value rather than writing an empty
        // entry.
        if (string.IsNullOrWhiteSpace(email)) { DeleteSyncedEmail(); return; }
        SecureLocalStore.Write(EmailPath, email.Trim());
    }

    /// <summary>读出上次验证成功的账号邮箱；未保存过返回 null。</summary>
    public static string? ReadSyncedEmail() => SecureLocalStore.Read(EmailPath)?.Trim();

    public static void DeleteSyncedEmail() => SecureLocalStore.Delete(EmailPath);

    // ---------- internal ----------

    private static OfflineCredential? ReadOfflineCredential()
    {
        try
        {
            // Returns null both for a missing file and for a record that fails to deserialize; the
            // exception is logged, not rethrown.
            var raw = SecureLocalStore.Read(OfflinePath);
            return raw is null ? null : JsonSerializer.Deserialize<OfflineCredential>(raw, Json);
        }
        catch (Exception ex) { DebugLog.Write("[授权] 读取离线凭据失败: " + ex.Message); return null; }
    }

    private static string Fingerprint(string licenseKey)
    {
        // Takes the SHA-256 of the key's UTF-8 bytes, formats it as 64 uppercase hex characters
        // and keeps the first 16, which is the first 8 bytes of the hash. Because of this, the raw
        // key is not written into the offline or rejection records. A null key throws, and every
        // caller catches that.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(licenseKey)))[..16];
    }

    /// <summary>
    /// Used for every deserialization in this class; serialization uses default options and writes
    /// the attribute names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
}

/// <summary>票据本地判定结果。</summary>
/// <param name="Verdict">判定结论。</param>
/// <param name="Confirmed">仅 Active 时有意义：true = 服务端确认过；false = 有效但待确认。</param>
/// <param name="ValidUntil">对应的截止时间（供日志与排障）。</param>
public sealed record TicketEval(TicketVerdict Verdict, bool Confirmed, DateTime ValidUntil);

/// <summary>轻量更新信息。</summary>
public sealed record UpdateInfo(string LatestVersion, string Notes, string DownloadUrl, bool Mandatory, string PublishedAt);

/// <summary>检查更新结果。</summary>
public sealed record UpdateCheckResult(UpdateStatus Status, UpdateInfo? Info)
{
    /// <summary>
    /// These factories keep Info non-null only for UpdateAvailable.
    /// </summary>
    public static UpdateCheckResult Available(UpdateInfo info) => new(UpdateStatus.UpdateAvailable, info);
    public static UpdateCheckResult UpToDate() => new(UpdateStatus.UpToDate, null);
    public static UpdateCheckResult Failed() => new(UpdateStatus.Failed, null);
}

/// <summary>
/// 检查更新（5s 超时）。服务端返回版本比当前高 → 告知新版。走公开的 GET /api/update。
/// </summary>
public static class UpdateChecker
{
    /// <summary>
    /// Used as HttpClient.Timeout, so a slow request ends in an exception that the catch in
    /// CheckAsync turns into Failed.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// One static HttpClient instance is reused for every check.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = Timeout,
    };

    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>反序列化用的 DTO。</summary>
    public sealed class UpdateDto
    {
        /// <summary>
        /// The properties bind case-insensitively to the response JSON, and missing fields keep
        /// their defaults of false or null.
        /// </summary>
        public bool Available { get; set; }
        public string? Latest { get; set; }
        public string? Notes { get; set; }
        public string? DownloadUrl { get; set; }
        public bool Mandatory { get; set; }
        public string? PublishedAt { get; set; }
    }

    public static async Task<UpdateCheckResult> CheckAsync(
        string currentVersion, CancellationToken ct = default)
    {
        // A null or blank ServerBaseUrl returns Failed without sending a request. The trailing
        // slash is trimmed so the path is joined with a single slash.
        var baseUrl = (AppInfo.ServerBaseUrl ?? string.Empty).Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(baseUrl)) return UpdateCheckResult.Failed();

        try
        {
            // 走公开的 GET /api/update
            var lang = LanguageService.Instance.IsChinese ? "zh" : "en";
            // currentVersion is URL-escaped, and lang follows the current UI language.
            var url =
                $"{baseUrl}/api/update?version={Uri.EscapeDataString(currentVersion)}&lang={lang}";
            using var resp = await Http.GetAsync(url, ct);
            // Any non-success status returns Failed, not UpToDate.
            if (!resp.IsSuccessStatusCode) return UpdateCheckResult.Failed();

            var json = await resp.Content.ReadAsStringAsync(ct);
            var data = JsonSerializer.Deserialize<UpdateDto>(json, Json);
            if (data is null) return UpdateCheckResult.Failed();

            // Three separate checks return UpToDate: the server reports nothing available, the
            // normalized Latest is not strictly newer, or no DownloadUrl is given. Example: Latest
            // "v1.2.0" against current "1.2" compares [1,2,0] with [1,2] padded to [1,2,0], finds
            // them equal, and returns UpToDate.
            if (!data.Available) return UpdateCheckResult.UpToDate();
            var latest = VersionUtil.Normalize(data.Latest);
            if (!VersionUtil.IsNewer(latest, currentVersion)) return UpdateCheckResult.UpToDate();
            if (string.IsNullOrWhiteSpace(data.DownloadUrl)) return UpdateCheckResult.UpToDate();

            return UpdateCheckResult.Available(new UpdateInfo(
                latest,
                data.Notes ?? "",
                data.DownloadUrl,
                data.Mandatory,
                data.PublishedAt ?? ""));
        }
        catch
        {
            // Every exception becomes Failed, whether from the network, the timeout, cancellation
            // through ct or malformed JSON; nothing propagates to the caller.
            return UpdateCheckResult.Failed();
        }
    }
}

/// <summary>
/// 版本号归一化与比较。按 "." 分段逐段比较数字，去掉前导 "v"。
/// </summary>
public static class VersionUtil
{
    /// <summary>去掉首尾空白与前导 "v"。</summary>
    public static string Normalize(string? v)
    {
        // Only one leading "v" or "V" is removed. For example, " v2.1 " becomes "2.1", "v" becomes
        // "" and "vv1" becomes "v1".
        var s = (v ?? string.Empty).Trim();
        if (s.StartsWith("v", StringComparison.OrdinalIgnoreCase)) s = s.Length > 1 ? s[1..] : "";
        return s.Trim();
    }

    /// <summary>latest 是否严格大于 current。</summary>
    public static bool IsNewer(string latest, string current)
    {
        // Both inputs are normalized again here, so callers may pass raw strings. Missing segments
        // count as 0 and segments compare as numbers: "1.2" against "1.2.0" is equal, giving
        // false, while "1.10" against "1.9" gives true because 10 > 9.
        var a = Parts(Normalize(latest));
        var b = Parts(Normalize(current));
        if (a.Count == 0) return false;     // latest 解析为空 → 不算更新
        if (b.Count == 0) return true;      // current 为空 → 任何有效 latest 都算更新
        var n = Math.Max(a.Count, b.Count);
        for (var i = 0; i < n; i++)
        {
            var x = i < a.Count ? a[i] : 0;
            var y = i < b.Count ? b[i] : 0;
            if (x > y) return true;
            if (x < y) return false;
        }
        return false;
    }

    /// <summary>
    /// Each dot-separated token contributes only its leading digits. A token with no leading
    /// digits, or whose digits overflow int, becomes 0. Example: "2.3-beta.x" gives [2,3,0], and
    /// the empty middle token in "1..2" also gives 0.
    /// </summary>
    private static List<int> Parts(string s)
    {
        var list = new List<int>();
        if (string.IsNullOrEmpty(s)) return list;
        foreach (var token in s.Split('.'))
        {
            var digits = "";
            foreach (var ch in token)
            {
                if (!char.IsDigit(ch)) break;
                digits += ch;
            }
            list.Add(int.TryParse(digits, out var n) ? n : 0);
        }
        return list;
    }
}
