using System;

using System.Net.Http;

using System.Text;

using System.Text.Json;

using System.Threading;

using System.Threading.Tasks;

using DocumentToImage.Models;



namespace DocumentToImage.Services

{

    // ------------------------------------------------------------------

    //  Online-license client SyncAsync + SyncResult

    //

    //  SyncAsync POSTs {licenseKey, machineCode, appVersion, reactivate}

    //  to {base}/license/sync and classifies the reply:

    //    200 with ticket                        → Ok

    //    403 device_limit                       → Outcome.DeviceLimit

    //    403 unbound                            → Outcome.Unbound  （设备已被解绑）

    //    403 unsold                             → Outcome.Unsold   （新码库存未售出）

    //    403 anything else                      → Outcome.Revoked  （授权已撤销）

    //    400 {result:"looks_like_invite_code", redeemUrl} → Outcome.InviteNotLicense

    //    400 anything else                      → Outcome.Invalid + Reason

    //    anything unreachable / timeout / other status → Outcome.Unreachable

    //

    //  Must NEVER throw: any exception is swallowed and returned as

    //  Unreachable so the caller falls back to offline behaviour.

    // ------------------------------------------------------------------

    public static class LicenseOnline

    {

        // ---------------- DTOs (server JSON is camelCase) ----------------



        /// <summary>200 OK body from /license/sync.</summary>

        private sealed class SyncOk

        {

            /// <summary>
            /// Required for an Ok outcome; a missing or blank ticket downgrades the reply to
            /// Unreachable.
            /// </summary>
            public string? Ticket { get; set; }

            public string? Tier { get; set; }

            public bool Confirmed { get; set; }

            public string? ValidUntil { get; set; }

            /// <summary>
            /// Left at 0 when the server omits it, and passed through to SyncResult unchanged.
            /// </summary>
            public int DeviceCount { get; set; }

            public int MaxDevices { get; set; }

            public string? Email { get; set; }   // best-effort: present if the server returns it

        }



        /// <summary>403 / 400 error body from /license/sync.</summary>

        private sealed class SyncError

        {

            public string? Result { get; set; }

            public string? Reason { get; set; }

            public string? RedeemUrl { get; set; }

        }



        /// <summary>Sync attempt must never block the UI past this.</summary>

        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);



        /// <summary>Shared client; Timeout is a backstop (CancellationToken also honoured).</summary>

        private static readonly HttpClient Http = new HttpClient { Timeout = Timeout };



        /// <summary>
        /// Case-insensitive matching lets the camelCase server fields bind to the PascalCase DTO
        /// properties.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions

        {

            PropertyNameCaseInsensitive = true

        };



        /// <summary>

        /// POST {machineCode} (+optional licenseKey) to /license/sync and

        /// classify the result. Never throws — falls back to Outcome.Unreachable.

        ///

        /// reactivate is passed through to the server unchanged.

        /// </summary>

        public static async Task<SyncResult> SyncAsync(string licenseKey, string machineCode,

                                                       CancellationToken ct = default,

                                                       bool reactivate = false)

        {

            // Trailing slashes are removed so appending "/license/sync" never yields a double
            // slash.
            string baseUrl = (AppInfo.ServerBaseUrl ?? string.Empty).Trim().TrimEnd('/');

            if (string.IsNullOrWhiteSpace(baseUrl))

            {

                // No server configured → nothing to sync against.

                return new SyncResult(SyncOutcome.Unreachable, null, "server_not_configured");

            }



            // Everything from here on is inside the try, so serialization, network and parse
            // failures all end as Unreachable instead of escaping.
            try

            {

                var body = new

                {

                    licenseKey,

                    machineCode,

                    appVersion = "v2.4.0",

                    reactivate,

                };

                string json = JsonSerializer.Serialize(body);



                using var content = new StringContent(json, Encoding.UTF8, "application/json");

                using HttpResponseMessage resp =

                    await Http.PostAsync(baseUrl + "/license/sync", content, ct);



                // The body is read before the status is checked because both the 200 and the error
                // branches parse it.
                string text = await resp.Content.ReadAsStringAsync(ct);



                if (resp.StatusCode == System.Net.HttpStatusCode.OK)

                {

                    // Deserialize can throw here on malformed JSON; the outer catch turns that
                    // into Unreachable.
                    var ok = JsonSerializer.Deserialize<SyncOk>(text, Json);

                    // A 200 without a ticket is classed as Unreachable rather than Invalid, so a
                    // malformed reply never looks like a rejected key.
                    if (ok == null || string.IsNullOrWhiteSpace(ok.Ticket))

                    {

                        // 200 but no ticket → treat as unreachable (can't verify offline either).

                        DebugLog.Write("[授权] sync 返回 200 但没有票据，按离线处理");

                        return new SyncResult(SyncOutcome.Unreachable, null, "bad_response");

                    }

                    // The ticket is trimmed so stray whitespace from the server does not affect
                    // later checks of it.
                    return new SyncResult(SyncOutcome.Ok, ok.Ticket.Trim(),

                                          Reason: null, Email: ok.Email,

                                          DeviceCount: ok.DeviceCount, MaxDevices: ok.MaxDevices);

                }



                // Non-200: parse the error body if we can.

                var err = TryDeserialize<SyncError>(text);



                // The three named 403 reasons are tried in turn; any other 403, including one with
                // no readable body, falls through to Revoked.
                if (resp.StatusCode == System.Net.HttpStatusCode.Forbidden)

                {

                    // Both reason and result are checked, because the server may send the code in
                    // either field.
                    if (string.Equals(err?.Reason, "device_limit", StringComparison.OrdinalIgnoreCase)

                        || string.Equals(err?.Result, "device_limit", StringComparison.OrdinalIgnoreCase))

                    {

                        DebugLog.Write("[授权] sync 返回 403 device_limit：设备数已达上限");

                        return new SyncResult(SyncOutcome.DeviceLimit, null, "device_limit");

                    }

                    // 403 unbound → 设备已被解绑（区别于裸 403 吊销）

                    if (string.Equals(err?.Reason, "unbound", StringComparison.OrdinalIgnoreCase)

                        || string.Equals(err?.Result, "unbound", StringComparison.OrdinalIgnoreCase))

                    {

                        DebugLog.Write("[授权] sync 返回 403 unbound：设备已被解绑");

                        return new SyncResult(SyncOutcome.Unbound, null, "unbound");

                    }

                    // 403 unsold → 新码库存未售出

                    if (string.Equals(err?.Reason, "unsold", StringComparison.OrdinalIgnoreCase)

                        || string.Equals(err?.Result, "unsold", StringComparison.OrdinalIgnoreCase))

                    {

                        DebugLog.Write("[授权] sync 返回 403 unsold：该激活码未售出");

                        return new SyncResult(SyncOutcome.Unsold, null, "unsold");

                    }

                    DebugLog.Write("[授权] sync 返回 403：" + (err?.Reason ?? err?.Result));

                    // The server's own reason is kept when present, so Revoked can still carry
                    // detail; "revoked" is used only when both fields are missing.
                    return new SyncResult(SyncOutcome.Revoked, null, err?.Reason ?? err?.Result ?? "revoked");

                }



                // Only 400 is split into invite code versus Invalid; every other non-403 status
                // falls through to Unreachable.
                if (resp.StatusCode == System.Net.HttpStatusCode.BadRequest)

                {

                    // 400 looks_like_invite_code → user typed a 兑换码 (not an error).

                    if (string.Equals(err?.Result, "looks_like_invite_code", StringComparison.OrdinalIgnoreCase))

                    {

                        DebugLog.Write("[授权] sync 返回 400 looks_like_invite_code：输入疑似兑换码");

                        return new SyncResult(SyncOutcome.InviteNotLicense, null,

                                              Reason: "looks_like_invite_code", RedeemUrl: err?.RedeemUrl);

                    }

                    // expired / invalid / license_required / …

                    DebugLog.Write("[授权] sync 返回 400：" + err?.Result);

                    // An unparseable 400 body gives err null, so the reason falls back to
                    // "invalid".
                    return new SyncResult(SyncOutcome.Invalid, null, err?.Result ?? "invalid");

                }



                // Any other status (1xx/3xx/5xx) → treat as unreachable so offline still works.

                DebugLog.Write($"[授权] sync 返回意外状态码 {(int)resp.StatusCode}，按离线处理");

                // The numeric status is encoded in the reason, for example a 502 gives "http_502".
                return new SyncResult(SyncOutcome.Unreachable, null, $"http_{(int)resp.StatusCode}");

            }

            catch (OperationCanceledException)

            {

                // Timeout / caller cancel → unreachable. Never throw out of a best-effort sync.

                return new SyncResult(SyncOutcome.Unreachable, null, "timeout");

            }

            catch (Exception ex)

            {

                DebugLog.Write("[授权] sync 异常（按离线处理）：" + ex.Message);

                // Only the exception message is logged; the caller sees the generic "exception"
                // reason.
                return new SyncResult(SyncOutcome.Unreachable, null, "exception");

            }

        }



        /// <summary>
        /// Returns null on malformed or empty JSON, so the error branches rely on the status code
        /// alone and the null-conditional lookups stay valid.
        /// </summary>
        private static T? TryDeserialize<T>(string text) where T : class

        {

            try { return JsonSerializer.Deserialize<T>(text, Json); }

            catch { return null; }

        }

    }

}
