/*
 * Shared vocabulary for the licensing and update code: the local licence state, the classified
 * result of a licence sync call, the local verdict on a ticket and the result of an update check.
 * It also holds the rule that only an unbound or unsold rejection, matched case-insensitively, may
 * heal offline.
 */
namespace DocumentToImage.Services;

/// <summary>本机授权状态。</summary>
public enum LicenseStatus
{
    NotActivated,
    Activated,
    Grace,
    Invalid,
    Expired,
    Revoked,
    MachineMismatch,
    NotConfigured
}

/// <summary>POST /license/sync 的分类结果（见 LicenseOnline 顶部注释）。</summary>
public enum SyncOutcome
{
    Ok,
    Unreachable,
    /// <summary>
    /// The sync tests expect a 403 reply whose reason is device_limit to land here.
    /// </summary>
    DeviceLimit,
    Unbound,
    Unsold,
    /// <summary>
    /// A 403 reply with an unrecognised reason such as refunded, or with an empty body, is
    /// classified here in the sync tests.
    /// </summary>
    Revoked,
    InviteNotLicense,
    Invalid
}

/// <summary>票据 / 离线凭据的本地判定结论。</summary>
public enum TicketVerdict
{
    Active,
    Grace,
    Expired
}

/// <summary>检查更新的结论。</summary>
public enum UpdateStatus
{
    UpdateAvailable,
    UpToDate,
    Failed
}

/// <summary>服务端"被拒"判决的原因。</summary>
public static class RejectReason
{
    /// <summary>
    /// 解绑（unbound）与未售出（unsold）在服务端不可达、用户主动重新激活时可离线自愈；
    /// 撤销 / 退款类判决永不自愈。
    /// </summary>
    public static bool CanSelfHealOffline(string? reason)
        => string.Equals(reason, "unbound", StringComparison.OrdinalIgnoreCase)
           || string.Equals(reason, "unsold", StringComparison.OrdinalIgnoreCase);
}
