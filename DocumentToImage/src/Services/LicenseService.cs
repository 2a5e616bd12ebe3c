/*
 * Decides whether this installation is licensed by combining three sources: a locally stored
 * activation code verified against an embedded ECDsa public key, a server-issued ticket checked
 * with a separate embedded ticket key, and a local offline credential used when no acceptable
 * ticket exists. Every public getter first runs EnsureInitialized, which reads the stored code,
 * validates it and evaluates the credential once under the _gate lock. ActivateAsync validates and
 * stores a new code, then hands off to RefreshAsync, which syncs with the server and maps each
 * SyncOutcome onto the cached status. The server can downgrade the code as revoked, unbound or
 * unsold, and those verdicts are recorded in TicketStore. The machine code sent to the server is
 * derived from hardware serials and cached on disk.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using License.Core;

namespace DocumentToImage.Services;

/// <summary>
/// 授权服务。
///
///   1. 激活码：本地用内置 ECDsa 公钥验签，买断档视为永久授权，不依赖在线复核。
///
///   2. 服务端票据：向服务端登记设备并领取票据，用内置票据公钥验证；取不到时退回本地离线凭据。
///      服务端明确撤销、解绑或判定未售出时立即降级。
/// </summary>
public sealed class LicenseService
{
    /// <summary>是否强制要求激活码载荷中的机器码与本机机器码匹配。
    /// 当前版本不强制绑定，保证激活码长期可用。</summary>
    private static readonly bool EnforceMachineBinding = false;
    /// <summary>
    /// Hashed in front of the hardware parts in ComputeMachineCode, so changing it changes every
    /// machine's code.
    /// </summary>
    private const string MachineCodeSalt = "Page2Image.MachineCode.v2";

    /// <summary>当前最终用户许可协议的版本与更新日期；版本变了，启动时要求重新同意。</summary>
    public const string CurrentEulaVersion = "1.0";
    public const string CurrentEulaDate = "2026-01-01";

    /// <summary>激活码验签用的内置公钥。</summary>
    private static ECDsa? _publicKey;

    /// <summary>
    /// A key that fails to parse is never cached, so later calls retry the parse and log the
    /// failure again.
    /// </summary>
    private static ECDsa? TryGetPublicKey()
    {
        const string publicKeyBase64 = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEsq140EsJ/eA3kNS2LUmZUfYMpmGnahxn85Qhv2xPCbjV8ZgtYjl7iZ7ecvc/3Ct9DHMkq0H+S5pfGaIKzXcKaA==";

        if (string.IsNullOrWhiteSpace(publicKeyBase64)) return null;
        try
        {
            // ??= parses the embedded key only on the first successful call; later calls reuse the
            // same ECDsa instance.
            return _publicKey ??= LicenseKeys.FromPublicBase64(publicKeyBase64);
        }
        catch (Exception ex)
        {
            DebugLog.Write("[授权] 内置公钥无效: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Cached ticket-verification key; it stays null after a failed parse, so TicketStore
    /// evaluation falls back to the activation-code key.
    /// </summary>
    private static ECDsa? _ticketPublicKey;

    /// <summary>
    /// 票据专用公钥，独立于激活码验签公钥。
    /// </summary>
    private static ECDsa? TryGetTicketPublicKey()
    {
        // 该公钥公开，随程序分发。
        const string ticketPublicKeyBase64 = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEw0p+eOmU2V1UZhb4LLfT3u75bTH2DsbhQzUGkSAoeR0rUecnI7hscIg2Gi0NDUIPVln1b2lGHf4VBQ4MFq4tbg==";

        if (string.IsNullOrWhiteSpace(ticketPublicKeyBase64)) return null;
        try
        {
            // Same caching rule as TryGetPublicKey: only a successful parse is kept.
            return _ticketPublicKey ??= LicenseKeys.FromPublicBase64(ticketPublicKeyBase64);
        }
        catch (Exception ex)
        {
            DebugLog.Write("[授权] 内置票据公钥无效: " + ex.Message);
            return null;
        }
    }
    /// <summary>
    /// Guards every mutable status field below. Monitor locks are reentrant, so SetCredentialState
    /// can take it again while EnsureInitialized already holds it on the same thread.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// ExecutionAndPublication lets concurrent first callers race without ever building two
    /// instances; the constructor is private, so this is the only instance.
    /// </summary>
    private static readonly Lazy<LicenseService> LazyInstance =
        new(() => new LicenseService(), LazyThreadSafetyMode.ExecutionAndPublication);

    public static LicenseService Instance => LazyInstance.Value;

    /// <summary>
    /// Set only at the end of EnsureInitialized, inside _gate, after status, credential and synced
    /// email have all been filled in.
    /// </summary>
    private bool _initialized;
    private LicenseStatus _status;
    private LicensePayload? _payload;
    private bool _confirmed;
    /// <summary>
    /// DateTime.MinValue after any downgrade; for perpetual codes it holds TicketIssuer.Perpetual.
    /// </summary>
    private DateTime _credentialUntil;
    /// <summary>
    /// Null after a plain local validation failure; InviteNotLicense when the input looked like a
    /// redeem code; otherwise the last server result.
    /// </summary>
    private SyncOutcome? _lastSyncOutcome;
    private int _deviceCount;
    private int _maxDevices;
    private string? _lastRedeemUrl;
    private string? _syncedEmail;

    private LicenseService()
    {
    }

    #region 对外只读状态

    /// <summary>本机机器码（20 位十六进制，每 4 位一组，形如 9A12-F2D8-...）。顾客把它发给你，你生成“绑定本机”的激活码。</summary>
    public string MachineCode
    {
        get
        {
            // The first read of any public property runs full initialization, including the
            // license file read and credential evaluation.
            EnsureInitialized();
            return MachineCodeInternal;
        }
    }

    /// <summary>
    /// 机器码首次使用时计算一次，并顺手落一份缓存。
    /// </summary>
    private readonly System.Lazy<string> _machineCodeLazy = new(() =>
    {
        // Runs the WMI fallback chain once and writes the result to the cache file. With
        // ExecutionAndPublication, an exception thrown here would be cached and rethrown on every
        // later access.
        var code = ComputeMachineCode();
        SaveCachedMachineCode(code);
        return code;
    }, LazyThreadSafetyMode.ExecutionAndPublication);

    private string MachineCodeInternal => _machineCodeLazy.Value;

    public LicenseStatus Status
    {
        // Reads the field under _gate, so a caller never sees a half-applied downgrade from
        // RefreshAsync.
        get { EnsureInitialized(); lock (_gate) return _status; }
    }

    /// <summary>已激活或处于宽限期时为 true，否则为 false。</summary>
    public bool IsLicensed
    {
        get
        {
            EnsureInitialized();
            // Grace counts as licensed: the ticket or offline credential is past its active window
            // but still inside its grace window.
            lock (_gate) return _status is LicenseStatus.Activated or LicenseStatus.Grace;
        }
    }

    /// <summary>当前激活码字符串（若未激活则为空）。</summary>
    public string CurrentLicenseKey => TryReadStoredKey()?.Trim() ?? string.Empty;

    /// <summary>当前激活码的载荷（未激活为 null）。</summary>
    public LicensePayload? CurrentPayload
    {
        get { EnsureInitialized(); lock (_gate) return _payload; }
    }

    /// <summary>是否已与服务端确认。</summary>
    public bool IsConfirmed { get { EnsureInitialized(); lock (_gate) return _confirmed; } }

    public SyncOutcome? LastSyncOutcome { get { EnsureInitialized(); lock (_gate) return _lastSyncOutcome; } }

    public int DeviceCount { get { EnsureInitialized(); lock (_gate) return _deviceCount; } }

    public int MaxDevices { get { EnsureInitialized(); lock (_gate) return _maxDevices; } }

    public string? LastRedeemUrl { get { EnsureInitialized(); lock (_gate) return _lastRedeemUrl; } }

    /// <summary>
    /// 把形似「兑换码」的输入和真正的激活码分开。
    /// 兑换码是服务端生成的随机串（常带 INV 前缀），不可能通过验签，
    /// 所以不能让它落到笼统的「激活失败」里。真激活码带 P2I. 前缀或含 '.'，形态对不上。
    /// </summary>
    private static bool LooksLikeInviteCode(string? raw)
    {
        // Empty or whitespace input is never treated as a redeem code, so ActivateAsync returns
        // the plain NotActivated result.
        if (string.IsNullOrWhiteSpace(raw)) return false;
        var s = raw.Trim().ToUpperInvariant();
        // Anything containing '.' is taken for a real activation code, so it falls through to the
        // normal invalid or expired result.
        if (s.StartsWith("P2I.") || s.Contains('.')) return false;   // 像真激活码
        if (s.StartsWith("INV")) return true;                        // payment 服务生成的兑换码
        // 去掉分隔符后为 16 位 Crockford Base32 串的也当兑换码。
        var compact = s.Replace("-", "").Replace(" ", "");
        if (compact.Length != 16) return false;
        foreach (var c in compact) if ("0123456789ABCDEFGHJKMNPQRSTVWXYZ".IndexOf(c) < 0) return false;
        return true;
    }

    public string? SyncedEmail
    {
        get { EnsureInitialized(); lock (_gate) return _syncedEmail; }
    }

    /// <summary>最近一次记录到的凭据有效期。</summary>
    public DateTime CredentialValidUntil
    {
        get { EnsureInitialized(); lock (_gate) return _credentialUntil; }
    }

    #endregion

    #region 激活 / 刷新

    /// <summary>
    /// 输入激活码后调用。先做本地验签，通过后立即生效，并向服务端登记设备、领取凭据，
    /// 返回的状态已经反映服务端的回执。
    /// </summary>
    public async Task<LicenseStatus> ActivateAsync(string? licenseKey, CancellationToken ct = default)
        => await ActivateAsync(licenseKey, ct, reactivate: true).ConfigureAwait(false);

    /// <summary>
    /// Flow: local signature check, then the redeem-code shape check on failure, then persist the
    /// key, then apply the locally validated status, then sync. The returned status is read after
    /// the sync, so it reflects any server downgrade.
    /// </summary>
    private async Task<LicenseStatus> ActivateAsync(string? licenseKey, CancellationToken ct, bool reactivate)
    {
        EnsureInitialized();
        var key = (licenseKey ?? string.Empty).Trim();

        // Validation alone changes no cached state; nothing is stored or applied unless the result
        // is Activated.
        var status = ValidateInternal(key, out var payload);
        if (status != LicenseStatus.Activated)
        {
            // 先认清输入的形态：填进来的究竟是激活码，还是支付成功页那串«兑换码»。
            if (LooksLikeInviteCode(key))
            {
                // Recording InviteNotLicense lets the UI show "redeem first" instead of a generic
                // invalid-code message.
                lock (_gate) _lastSyncOutcome = SyncOutcome.InviteNotLicense;
                DebugLog.Write("[授权] 本地识别：输入形似兑换码而非激活码，提示先去兑换");
                return LicenseStatus.Invalid;
            }
            // Clears any stale outcome from an earlier attempt so the UI does not show an outdated
            // server message for this input.
            lock (_gate) _lastSyncOutcome = null;
            return status;   // 不存在、到期、篡改 —— 都不照单全收
        }

        // The key is written to disk before the state changes, so a failed write leaves the
        // previous status in place.
        if (!TryWriteStoredKey(key))
        {
            DebugLog.Write("[授权] 激活码有效，但写入本地失败");
            return LicenseStatus.NotActivated;
        }

        // Marks the code active before the network call, so the app is unlocked even while the
        // server is slow or unreachable.
        lock (_gate)
        {
            _status = status;
            _payload = payload;
        }
        DebugLog.Write($"[授权] 本地验签通过：Tier={payload?.Tier}, 客户={MaskEmail(payload?.Customer)}, 序列号={payload?.Serial}");

        // reactivate is true on this path, which allows TrySelfHealRejection when the server
        // cannot be reached.
        await RefreshAsync(ct, reactivate).ConfigureAwait(false);
        lock (_gate) return _status;
    }

    /// <summary>
    /// 向服务端同步一次：登记设备 / 续签凭据。
    /// </summary>
    public async Task<SyncOutcome> RefreshAsync(CancellationToken ct = default, bool reactivate = false)
    {
        EnsureInitialized();
        // Syncs whatever code is stored on disk, not the argument given to ActivateAsync;
        // ActivateAsync relies on having written the key just before.
        var licenseKey = (TryReadStoredKey() ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(licenseKey))
        {
            return SyncOutcome.Unreachable;  // 没激活码就没有可同步的东西，视为静默结果
        }

        // Only checked for presence here; it is passed on to ApplyCredentialState as the fallback
        // key for ticket evaluation.
        var publicKey = TryGetPublicKey();
        if (publicKey is null)
        {
            return SyncOutcome.Unreachable;
        }

        // The first machine-code computation runs WMI queries, so it is moved off the calling
        // thread.
        var machineCode = await Task.Run(() => MachineCodeInternal, ct).ConfigureAwait(false);
        var result = await LicenseOnline.SyncAsync(licenseKey, machineCode, ct, reactivate).ConfigureAwait(false);
        // Email and device counts are replaced only on Ok; any other outcome keeps the last known
        // values.
        lock (_gate)
        {
            _lastSyncOutcome = result.Outcome;
            if (result.Outcome == SyncOutcome.Ok)
            {
                _syncedEmail = result.Email;
                _deviceCount = result.DeviceCount;
                _maxDevices = result.MaxDevices;
            }
        }

        // Persists the email outside the lock, so file I/O does not hold _gate.
        if (result.Outcome == SyncOutcome.Ok)
            TicketStore.SaveSyncedEmail(result.Email);
        switch (result.Outcome)
        {
            case SyncOutcome.Ok:
                // A successful sync lifts any earlier revoked, unbound or unsold mark, so
                // ApplyCredentialState below is not blocked by IsRejected.
                TicketStore.ClearRejected();
                if (!string.IsNullOrWhiteSpace(result.Ticket))
                {
                    TicketStore.SaveTicket(result.Ticket);
                }
                // Re-derives status from the freshly saved ticket; if the server returned no
                // ticket, the existing ticket or offline credential decides.
                ApplyCredentialState(publicKey);
                DebugLog.Write("[授权] 已取得服务端票据");
                return SyncOutcome.Ok;

            case SyncOutcome.Revoked:
                // Only the ticket is deleted here, while Unsold uses DeleteAll. The MarkRejected
                // entry makes later ApplyCredentialState calls return Invalid until a sync
                // succeeds or self-heal clears it.
                TicketStore.DeleteTicket();
                TicketStore.MarkRejected(CurrentLicenseKey, "revoked");
                lock (_gate)
                {
                    _status = LicenseStatus.Revoked;
                    _payload = null;
                    _confirmed = false;
                    _credentialUntil = DateTime.MinValue;
                }
                DebugLog.Write("[授权] 服务端返回撤销，已降级");
                return SyncOutcome.Revoked;

            // Same downgrade as Revoked but with reason "unbound". Entering the code again
            // triggers a reactivating sync that can clear the mark.
            case SyncOutcome.Unbound:
                TicketStore.DeleteTicket();
                TicketStore.MarkRejected(CurrentLicenseKey, "unbound");
                lock (_gate)
                {
                    _lastSyncOutcome = SyncOutcome.Unbound;
                    _status = LicenseStatus.Revoked;   // 设备不再绑定本激活码，票据作废，降级
                    _payload = null;
                    _confirmed = false;
                    _credentialUntil = DateTime.MinValue;
                }
                DebugLog.Write("[授权] 设备已被解绑，已降级（重新输入激活码可恢复）");
                return SyncOutcome.Unbound;

            case SyncOutcome.Unsold:
                // Handled separately because an unexpired local ticket can override the server's
                // unsold verdict.
                return HandleUnsold(publicKey);

            case SyncOutcome.DeviceLimit:
                // The device was not registered, but the existing ticket or offline credential
                // still decides the status.
                ApplyCredentialState(publicKey);
                DebugLog.Write("[授权] 设备数已达上限，本机未能登记，继续离线使用");
                return SyncOutcome.DeviceLimit;

            case SyncOutcome.InviteNotLicense:
                // 输入的是兑换码。刻意不走清票据那条路 ——
                // 本机没有被撤销。状态照实展示「不是激活码」并带出兑换页。
                lock (_gate)
                {
                    _lastSyncOutcome = SyncOutcome.InviteNotLicense;
                    _lastRedeemUrl = result.RedeemUrl;
                }
                // Invalid without clearing tickets or marking a rejection, so the code stays
                // usable once a real activation code is entered.
                SetCredentialState(LicenseStatus.Invalid, false, default);
                DebugLog.Write("[授权] 输入形似兑换码而非激活码，提示先去兑换");
                return SyncOutcome.InviteNotLicense;

            default:
                // 用户主动重新激活且服务端不可达时，可自愈的判决在本地解除
                if (reactivate && TrySelfHealRejection(publicKey))
                {
                    // Returns the original outcome (for example Unreachable) even though the
                    // status was restored, so the caller still sees that the server was not
                    // reached.
                    return result.Outcome;
                }
                ApplyCredentialState(publicKey);
                DebugLog.Write("[授权] 未取得票据（" + result.Reason + "），继续离线使用");
                return result.Outcome;
        }
    }

    /// <summary>
    /// 本地记录的判决原因允许离线自愈、且激活码本地验签通过时，清除判决并重新应用凭据。
    /// 退款 / 撤销类判决不会走这条。
    /// </summary>
    private bool TrySelfHealRejection(ECDsa publicKey)
    {
        // Order matters: a rejection reason must exist and allow offline healing, and the code
        // must still verify locally, before the mark is cleared.
        var licenseKey = CurrentLicenseKey;
        if (string.IsNullOrWhiteSpace(licenseKey)) return false;

        var reason = TicketStore.GetRejectedReason(licenseKey);
        // RejectReason decides which reasons qualify; per the summary, revoked- and refund-type
        // verdicts do not.
        if (!RejectReason.CanSelfHealOffline(reason)) return false;

        if (ValidateInternal(licenseKey, out _) != LicenseStatus.Activated) return false;

        TicketStore.ClearRejected();
        ApplyCredentialState(publicKey);
        DebugLog.Write("[授权] 服务端不可达且判决原因为 " + reason + "：用户主动重绑，已清除判决并恢复授权（退款 / 撤销类的判决不会走这条）");
        return true;
    }

    /// <summary>
    /// 服务端判定激活码未售出。若本机仍持有未过期的有效票据，按台账异常处理、不降级；
    /// 否则清除票据、记下判决并降级（激活码文件保留）。
    /// </summary>
    private SyncOutcome HandleUnsold(ECDsa publicKey)
    {
        // Looks at the ticket only; the offline credential is not considered here. The ticket key
        // is preferred, with the activation-code key as fallback.
        var evaluation = TicketStore.Evaluate(TryGetTicketPublicKey() ?? publicKey, ReadCachedMachineCode());
        // Any verdict other than Expired, including Grace, counts as proof of a sale, and the
        // status is left to ApplyCredentialState.
        if (evaluation != null && evaluation.Verdict != TicketVerdict.Expired)
        {
            // 服务端称该号「未出售」，本机却持有其签发的有效票据：
            // 不吊销、不清票据、不降级，只记日志。
            DebugLog.Write("[授权] 服务端称该激活码未售出，但本机持有其签发的有效票据 —— 按台账异常处理，不降级");
            ApplyCredentialState(publicKey);
            return SyncOutcome.Unsold;
        }
        // Drops all tickets and credentials but keeps the license key file and _payload, so a
        // later successful sync or self-heal can restore the license.
        TicketStore.DeleteAll();
        TicketStore.MarkRejected(CurrentLicenseKey, "unsold");
        lock (_gate)
        {
            _status = LicenseStatus.Invalid;
            _confirmed = false;
            _credentialUntil = DateTime.MinValue;
        }
        DebugLog.Write("[授权] 激活码未售出，已降级为试用版（激活码文件保留，补购或换码后可恢复；服务器停更后重新输码亦可自愈）");
        return SyncOutcome.Unsold;
    }

    /// <summary>
    /// Precedence: a recorded rejection wins, then a perpetual code, then a verified server ticket,
    /// then the offline credential. The first rule that applies sets the status and ends the
    /// method.
    /// </summary>
    private void ApplyCredentialState(ECDsa publicKey)
    {
        var licenseKey = CurrentLicenseKey;
        // Runs before the perpetual check, so a revoked or unsold perpetual code still ends up
        // Invalid.
        if (TicketStore.IsRejected(licenseKey))
        {
            SetCredentialState(LicenseStatus.Invalid, confirmed: false, default);
            DebugLog.Write("[授权] 该激活码已被服务端判定为未售出或已撤销，不再给予授权");
            return;
        }

        // Perpetual codes need no ticket; the code's own signature is enough.
        if (IsPerpetualLicenseKey(licenseKey))
        {
            SetCredentialState(LicenseStatus.Activated, confirmed: true, License.Core.TicketIssuer.Perpetual);
            DebugLog.Write("[授权] 买断档本地验签通过，视为永久授权（不依赖服务端）");
            return;
        }

        // 验票据签名优先用内置票据公钥，缺失时退回激活码公钥。
        var evaluation = TicketStore.Evaluate(TryGetTicketPublicKey() ?? publicKey, ReadCachedMachineCode());
        // A valid ticket is rejected when the stored code no longer verifies (for example expired
        // or missing), so a ticket cannot keep the app licensed on its own.
        if (evaluation != null && !HasUsableLicenseKey(licenseKey))
        {
            DebugLog.Write("[授权] 票据有效，但本地没有可用的激活码，票据不予采信");
            evaluation = null;
        }
        if (evaluation == null)
        {
            // 没有可采信的服务端票据时，退回本地离线凭据。
            TicketStore.EnsureOfflineCredential(licenseKey);
            // EnsureOfflineCredential runs first so the evaluation that follows has a credential
            // to read.
            evaluation = TicketStore.EvaluateOffline(licenseKey);
        }
        // When even the offline evaluation yields nothing, the status set by the caller stays in
        // place.
        if (evaluation == null) return;
        // Any verdict other than Active or Grace, such as Expired, maps to NotActivated.
        var status = evaluation.Verdict switch
        {
            TicketVerdict.Active => LicenseStatus.Activated,
            TicketVerdict.Grace => LicenseStatus.Grace,
            _ => LicenseStatus.NotActivated
        };
        SetCredentialState(status, evaluation.Confirmed, evaluation.ValidUntil);
        DebugLog.Write($"[授权] 凭据判定：{evaluation.Verdict}, 已确认={evaluation.Confirmed}, 到期={evaluation.ValidUntil:yyyy-MM-dd}");
    }

    /// <summary>
    /// Writes all three fields in one lock, so readers never see a new status paired with an old
    /// expiry.
    /// </summary>
    private void SetCredentialState(LicenseStatus status, bool confirmed, DateTime validUntil)
    {
        lock (_gate)
        {
            _status = status;
            _confirmed = confirmed;
            _credentialUntil = validUntil;
        }
    }

    /// <summary>买断档识别：激活码本地验签通过且载荷标记为买断。不依赖票据字段。</summary>
    private bool IsPerpetualLicenseKey(string? key)
    {
        if (string.IsNullOrWhiteSpace(key)) return false;
        // This repeats the full signature check on every call; ApplyCredentialState may verify the
        // same key several times in one pass.
        var status = ValidateInternal(key.Trim(), out var payload);
        return status == LicenseStatus.Activated
               && payload is not null
               && payload.IsPerpetual;
    }

    /// <summary>
    /// Used to refuse a ticket when the stored code itself is missing or no longer verifies.
    /// </summary>
    private bool HasUsableLicenseKey(string? key)
    {
        if (string.IsNullOrWhiteSpace(key)) return false;
        return ValidateInternal(key.Trim(), out _) == LicenseStatus.Activated;
    }

    #endregion

    #region 旧接口：保留签名，改走带验证的生效路径

    /// <summary>旧接口：仅校验，不保存、不改变状态。</summary>
    public LicenseStatus Validate(string? licenseKey)
    {
        // Trims but never stores; the result reflects the signature, binding and expiry checks
        // only.
        EnsureInitialized();
        return ValidateInternal((licenseKey ?? string.Empty).Trim(), out _);
    }

    /// <summary>
    /// 旧接口：激活授权。与新路径同轨：本地验签通过后写入激活码，再按本地凭据判定结果。
    /// 注意：此接口不向服务端同步，需要凭据请改用 ActivateAsync。
    /// </summary>
    public LicenseStatus Activate(string? licenseKey)
    {
        // Same local path as ActivateAsync, but the final status comes from ApplyCredentialState
        // on local data with no server call.
        EnsureInitialized();
        var key = (licenseKey ?? string.Empty).Trim();

        var status = ValidateInternal(key, out var payload);
        if (status != LicenseStatus.Activated)
        {
            if (LooksLikeInviteCode(key))
            {
                lock (_gate) _lastSyncOutcome = SyncOutcome.InviteNotLicense;
                DebugLog.Write("[授权] 本地识别：输入形似兑换码而非激活码，提示先去兑换");
                return LicenseStatus.Invalid;
            }
            lock (_gate) _lastSyncOutcome = null;
            return status;
        }

        if (!TryWriteStoredKey(key))
        {
            DebugLog.Write("[授权] 激活码有效，但写入本地失败");
            return LicenseStatus.NotActivated;
        }

        lock (_gate)
        {
            _status = status;
            _payload = payload;
        }
        DebugLog.Write($"[授权] 激活成功：Tier={payload?.Tier}, 客户={MaskEmail(payload?.Customer)}, 到期={payload?.ExpiresAt}");

        // When the key is missing, the status from the signature check is returned unchanged.
        var publicKey = TryGetPublicKey();
        if (publicKey is not null)
        {
            ApplyCredentialState(publicKey);
            lock (_gate) return _status;
        }
        return status;
    }

    /// <summary>旧接口：取消授权。同时丢弃激活码文件与全部票据 / 凭据。</summary>
    public void Deactivate()
    {
        EnsureInitialized();
        try
        {
            // A failed delete is only logged; the tickets are still removed and the in-memory
            // state is still reset.
            var filePath = LicenseFilePath;
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
        }
        catch (Exception ex)
        {
            DebugLog.Write("[授权] 删除许可证失败: " + ex.Message);
        }
        // Removes tickets, offline credentials and rejection marks, so a later activation starts
        // from a clean TicketStore.
        TicketStore.DeleteAll();

        lock (_gate)
        {
            _status = LicenseStatus.NotActivated;
            _payload = null;
            _confirmed = false;
            _credentialUntil = DateTime.MinValue;
            _syncedEmail = null;
        }
    }

    /// <summary>
    /// Re-reads the stored code from disk. Unlike EnsureInitialized, it runs even after
    /// initialization, and the synced email is left as it is.
    /// </summary>
    public void Reload()
    {
        EnsureInitialized();
        var key = TryReadStoredKey();
        var status = ValidateInternal((key ?? string.Empty).Trim(), out var payload);
        lock (_gate)
        {
            _status = status;
            _payload = payload;
        }

        // 验签通过后再按凭据重新判定，避免只刷新激活码状态而忽略票据到期。
        var publicKey = TryGetPublicKey();
        // A non-Activated result (expired, invalid, missing) is kept as is; credentials are
        // evaluated only for a valid code.
        if (publicKey is not null && status == LicenseStatus.Activated)
        {
            ApplyCredentialState(publicKey);
        }
    }

    #endregion

    #region 核心校验

    /// <summary>
    /// Double-checked: the unlocked read skips the lock on the common path, and the second check
    /// inside the lock stops a concurrent first caller from initializing twice.
    /// </summary>
    private void EnsureInitialized()
    {
        if (_initialized) return;
        lock (_gate)
        {
            // Code reached from inside this block must not use the public properties, because
            // their EnsureInitialized calls would re-enter the reentrant lock with _initialized
            // still false and recurse.
            if (_initialized) return;

            var key = TryReadStoredKey();
            // Writes straight into _payload through the out parameter while the lock is held.
            _status = ValidateInternal((key ?? string.Empty).Trim(), out _payload);

            // 验签通过后统一走凭据判定
            var publicKey = TryGetPublicKey();
            if (publicKey is not null && _status == LicenseStatus.Activated)
            {
                ApplyCredentialState(publicKey);
            }

            // Restores the last email confirmed by the server without a network call.
            _syncedEmail = TicketStore.ReadSyncedEmail();
            _initialized = true;
            DebugLog.Write($"[授权] 初始化完成：状态={_status}, 已确认={_confirmed}");
        }
    }

    /// <summary>
    /// 验证一个激活码。验签通过之后还须满足：
    /// 1. 开启 EnforceMachineBinding 时，机器码与本机机器码匹配（当前未开启）。
    /// 2. 未过期（无 ExpiresAt 视为永久有效）。
    /// 本函数不改动缓存的状态，由调用方自行写入。
    /// </summary>
    private LicenseStatus ValidateInternal(string? licenseKey, out LicensePayload? payload)
    {
        // The payload is null on every failure path, so callers can store it without checking the
        // status.
        payload = null;
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            return LicenseStatus.NotActivated;
        }

        // Without a parsable embedded key every non-empty code returns NotConfigured, never
        // Invalid.
        var publicKey = TryGetPublicKey();
        if (publicKey is null)
        {
            // 公钥没配 ⇒ 客户端不可能验签，返回 NotConfigured。
            return LicenseStatus.NotConfigured;
        }

        // A verified signature with a null payload is still treated as Invalid.
        if (!LicenseKey.TryVerify(licenseKey, publicKey, out payload) || payload is null)
        {
            return LicenseStatus.Invalid;
        }

        // EnforceMachineBinding is false, so this block is skipped and the payload's MachineCode
        // has no effect.
        if (EnforceMachineBinding)
        {
            var bound = payload.MachineCode;
            // 载荷里的机器码为空 = 生成时运维跳过了绑定（受支持用法），此时不强制核对
            if (!string.IsNullOrWhiteSpace(bound))
            {
                var mine = MachineCodeInternal;
                // NormalizeCode on both sides makes the comparison ignore dashes, spaces and
                // letter case.
                if (!string.Equals(NormalizeCode(bound), NormalizeCode(mine), StringComparison.Ordinal))
                {
                    return LicenseStatus.MachineMismatch;
                }
            }
        }

        // A missing ExpiresAt means no expiry; a present but unparsable value is Invalid rather
        // than permanent.
        if (!string.IsNullOrWhiteSpace(payload.ExpiresAt))
        {
            if (!DateTime.TryParse(payload.ExpiresAt, CultureInfo.InvariantCulture, DateTimeStyles.None, out var expire))
            {
                return LicenseStatus.Invalid;
            }
            // Compares local calendar dates, so a code whose ExpiresAt is today is still Activated
            // and only turns Expired the following day.
            if (expire.Date < DateTime.Now.Date)
            {
                return LicenseStatus.Expired;
            }
        }

        return LicenseStatus.Activated;
    }

    #endregion

    #region 机器码（硬件序列号，与生成器解耦）

    /// <summary>机器码缓存文件路径。机器码由硬件序列号派生，对一台机器是稳定的。</summary>
    private static string MachineCodeCachePath => Path.Combine(AppPaths.DataRoot, "machine.code");

    private static string? ReadCachedMachineCode()
    {
        // Ticket evaluation uses this cached value rather than the Lazy field, so it works even
        // before the Lazy has run.
        var value = SecureLocalStore.Read(MachineCodeCachePath)?.Trim();
        if (!string.IsNullOrWhiteSpace(value)) return value;
        // 缓存丢了就现算并落盘自愈
        try
        {
            // Recomputes when the cache is empty or missing and writes it back. A failure returns
            // null, and TicketStore.Evaluate then receives null as the machine code.
            var code = ComputeMachineCode();
            if (!string.IsNullOrWhiteSpace(code)) { SaveCachedMachineCode(code); return code; }
        }
        catch (Exception ex) { DebugLog.Write("[授权] 机器码缓存缺失且重算失败: " + ex.Message); }
        return null;
    }

    private static void SaveCachedMachineCode(string code)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(code)) return;
            var path = MachineCodeCachePath;
            // Skips the write when the stored value already matches, avoiding a rewrite on every
            // startup.
            if (string.Equals(SecureLocalStore.Read(path)?.Trim(), code, StringComparison.Ordinal)) return;
            SecureLocalStore.Write(path, code);
        }
        catch (Exception ex) { DebugLog.Write("[授权] 写入机器码缓存失败: " + ex.Message); }
    }

    /// <summary>
    /// 机器码 = 主板 / BIOS / CPU 序列号（取第一个可用值；都取不到则用全部物理硬盘序列号，
    /// 再不行用计算机名）加盐后 SHA-256 的前 10 字节，
    /// 形如 9A12-F2D8-...（20 位十六进制，每 4 位以 '-' 分组）。
    /// </summary>
    private static string ComputeMachineCode()
    {
        // Baseboard, then BIOS, then processor: ?? keeps the first query that returns a usable
        // value, so a later source is never mixed in.
        var hardwareSerial = TryGetFirstWmiValue("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber")
                             ?? TryGetFirstWmiValue("SELECT SerialNumber FROM Win32_BIOS", "SerialNumber")
                             ?? TryGetFirstWmiValue("SELECT ProcessorId FROM Win32_Processor", "ProcessorId");
        var parts = new List<string>(2);
        if (hardwareSerial != null)
        {
            // Exactly one part goes into the hash when a board, BIOS or CPU serial is found; disk
            // serials are used only when all three fail.
            parts.Add(NormalizeCode(hardwareSerial));
        }
        else
        {
            // Disk serials arrive sorted, so WMI enumeration order cannot change the code; adding
            // or removing a disk does change it.
            foreach (var diskSerial in TryGetPhysicalDiskSerials())
            {
                parts.Add(NormalizeCode(diskSerial));
            }
        }
        // Last fallback is the computer name, so renaming such a machine changes its code.
        if (parts.Count == 0)
        {
            parts.Add(NormalizeCode(Environment.MachineName));
        }

        // Example: with one part "ABC123" the hashed text is the salt, '|', then "ABC123"; with
        // two disks it is salt|disk1|disk2.
        var material = MachineCodeSalt + "|" + string.Join("|", parts);
        // 10 hash bytes give 20 upper-case hex characters.
        var hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material)).AsSpan(0, 10));
        var sb = new StringBuilder(24);
        // Splits the 20 characters into 5 groups of 4 joined by 4 dashes, 24 characters in all,
        // which matches the StringBuilder capacity.
        for (var i = 0; i < hex.Length; i += 4)
        {
            if (i > 0)
                sb.Append('-');
            sb.Append(hex, i, 4);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Keeps only letters and digits, upper-cased: "ab-12 cd" becomes "AB12CD". Null or empty input
    /// returns an empty string.
    /// </summary>
    private static string NormalizeCode(string code)
    {
        if (string.IsNullOrEmpty(code))
        {
            return string.Empty;
        }
        var sb = new StringBuilder(code.Length);
        foreach (var character in code)
        {
            if (char.IsLetterOrDigit(character))
                sb.Append(char.ToUpperInvariant(character));
        }
        return sb.ToString();
    }

    /// <summary>
    /// 取第一个「可用」的 WMI 属性（过滤无效值，如 "To be filled by O.E.M."、"Default string" 等）。
    /// 取不到或属性无效则返回 null，由调用方走回退链。
    /// 嵌入式板子缺少对应 WMI 时会抛异常，同样视为取不到，走回退。
    /// </summary>
    private static string? TryGetFirstWmiValue(string query, string propertyName)
    {
        // Any WMI exception is logged and turned into null, so the fallback chain in
        // ComputeMachineCode continues.
        try
        {
            using var searcher = new ManagementObjectSearcher(query);
            using var results = searcher.Get();
            foreach (ManagementObject item in results)
            {
                // Each ManagementObject is disposed, including those skipped as unusable, because
                // the loop may end early on return.
                using (item)
                {
                    // Missing or null properties become null and are rejected by IsUsableSerial,
                    // so the next instance is tried.
                    var raw = item[propertyName]?.ToString()?.Trim();
                    if (IsUsableSerial(raw))
                    {
                        return raw;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // WMI 查询失败会静默退化；记日志便于定位原因（如权限不足、组件缺失等）
            DebugLog.Write("[授权] WMI 查询失败（" + query + "）：" + ex.Message);
        }
        return null;
    }

    /// <summary>
    /// 取全部物理硬盘的序列号，排序后返回。读不到 / 不可用的跳过；
    /// 多盘时全部纳入。
    /// 无 WMI / 无物理硬盘时返回空列表，由调用方走兜底。
    /// </summary>
    private static List<string> TryGetPhysicalDiskSerials()
    {
        // Unusable serials are skipped one by one; an exception partway through keeps the serials
        // already collected.
        var serials = new List<string>();
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_PhysicalMedia");
            using var results = searcher.Get();
            foreach (ManagementObject item in results)
            {
                using (item)
                {
                    var raw = item["SerialNumber"]?.ToString()?.Trim();
                    if (IsUsableSerial(raw))
                    {
                        serials.Add(raw!);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            DebugLog.Write("[授权] 读取物理硬盘序列号失败：" + ex.Message);
        }
        // Ordinal sort gives a stable order that does not depend on culture.
        serials.Sort(StringComparer.Ordinal);
        return serials;
    }

    /// <summary>
    /// 串号是否可用：剔除厂商占位 / 兼容层假串（"To be filled by O.E.M."、
    /// "Default string"、"None"、"N/A" 等）以及过短值。
    /// 去重后的字母数字字符不足 2 种则视为无效。
    /// </summary>
    private static bool IsUsableSerial(string? value)
    {
        // Rejects, in order: empty, shorter than 3 characters, an exact placeholder match
        // (ignoring case), or fewer than 2 distinct letters or digits.
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var trimmed = value.Trim();
        // Also rejects "NA" and "0" before the placeholder list is checked.
        if (trimmed.Length < 3)
        {
            return false;
        }

        // Only exact matches count, so "To be filled by O.E.M. 1" passes this check.
        foreach (var placeholder in PlaceholderSerials)
        {
            if (string.Equals(trimmed, placeholder, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        // 至少 2 种不同的字母/数字字符
        var distinct = trimmed.Where(char.IsLetterOrDigit).Distinct().Count();
        // Example: "0000000" has 1 distinct character and is rejected; "AB00" has 3 and is
        // accepted.
        return distinct >= 2;
    }

    #endregion

    #region 本地激活码文件

    /// <summary>
    /// Read by IsUsableSerial with a case-insensitive comparison, so each placeholder needs only
    /// one spelling.
    /// </summary>
    private static readonly string[] PlaceholderSerials =
    {
        "To be filled by O.E.M.", "Default string", "Default", "None", "Null",
        "N/A", "NA", "Not Specified", "Not Available", "Unknow", "Unknown",
        "Invalid", "0"
    };

    /// <summary>
    /// Read and written only through SecureLocalStore, never as plain text, except the File.Exists
    /// and File.Delete calls in Deactivate.
    /// </summary>
    private static string LicenseFilePath => Path.Combine(AppPaths.DataRoot, "license.key");

    /// <summary>
    /// Used only in log lines. The first character is kept, "***" is added, then everything from
    /// '@' onward; input without '@', or starting with it, becomes "***".
    /// </summary>
    private static string MaskEmail(string? email)
    {
        if (string.IsNullOrWhiteSpace(email)) return "(空)";
        var index = email.IndexOf('@');
        if (index <= 0) return "***";
        return email[..1] + "***" + email[index..];
    }

    /// <summary>
    /// Returns whatever SecureLocalStore yields; callers trim the result and treat null as no code
    /// stored.
    /// </summary>
    private static string? TryReadStoredKey()
    {
        return SecureLocalStore.Read(LicenseFilePath);
    }

    /// <summary>
    /// The returned bool decides whether activation proceeds; on false both Activate paths return
    /// NotActivated without changing the cached state.
    /// </summary>
    private static bool TryWriteStoredKey(string licenseKey)
    {
        return SecureLocalStore.Write(LicenseFilePath, licenseKey);
    }

    #endregion
}
