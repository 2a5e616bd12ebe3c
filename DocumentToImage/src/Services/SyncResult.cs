namespace DocumentToImage.Services

{

    /// Result of POST {base}/license/sync: outcome + optional fields:

    ///   Ticket     – server-signed ticket (for Ok).

    ///   Reason     – machine-readable reason (server `reason` field, else `result`).

    ///   Email      – bound email if known (best-effort; may be null).

    ///   RedeemUrl  – 兑换页面 (for InviteNotLicense); null otherwise.

    ///   DeviceCount / MaxDevices – best-effort device bookkeeping (may be 0 when not returned).

    public sealed record SyncResult(SyncOutcome Outcome, string? Ticket, string? Reason,

                                    string? Email = null,

                                    string? RedeemUrl = null,

                                    int DeviceCount = 0,

                                    int MaxDevices = 0);

}
