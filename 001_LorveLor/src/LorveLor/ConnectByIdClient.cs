using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LorveLor;

/// <summary>
/// Viewer side of the Connection ID flow.
/// </summary>
internal static class ConnectByIdClient
{
    /// <summary>
    /// One shared client is used for every call here, so the 15-second timeout also bounds the
    /// final usage report at session end.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public sealed record Relay(string Host, int Port, string Username, string Credential);
    // Marks a commercial-use rejection (backend reason "cbiCommercial") so the
    // UI can show its commercial-use prompt.
    public const string CommercialUseErrorPrefix = "cbiCommercial:";

    // `Cbi` = Connect-by-ID session-length accounting learned at
    // requestConnection. Null when the backend does not send it.
    // `Ticket` is the consent ticket returned by the backend, if any.
    public sealed record Result(string ViewerUid, string IdToken, string RefreshToken, Relay Relay,
                                CbiInfo? Cbi = null, string? Ticket = null);
    public sealed record CbiInfo(bool Locked, long RemainingMs, bool AttendedFree = false,
                                 long UnattendedRemainingMs = 0);

    /// <summary>
    /// This is filled lazily and without locking. Two first calls racing could each run
    /// LoadOrCreateViewerId, and the second write would replace the first file's id.
    /// </summary>
    private static string? _viewerHostId;

    /// <summary>
    /// A unique id for THIS viewer.
    /// Generated once and persisted, so the same device keeps the same identity.
    /// </summary>
    public static string ViewerHostId =>
        _viewerHostId ??= LoadOrCreateViewerId();

    private static string LoadOrCreateViewerId()
    {
        try
        {
            // Anchored to %LOCALAPPDATA% (per-user) so every launcher of this
            // user resolves the same file and therefore the same id.
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "EvsarixViewer");
            var path = Path.Combine(dir, "viewer_id.txt");
            if (File.Exists(path))
            {
                var existing = File.ReadAllText(path).Trim();
                // An empty or whitespace-only file is treated as absent and overwritten with a new
                // id.
                if (!string.IsNullOrEmpty(existing)) return existing;
            }
            var id = Guid.NewGuid().ToString("N"); // 32 lowercase hex
            Directory.CreateDirectory(dir);
            File.WriteAllText(path, id);
            return id;
        }
        catch
        {
            // Any I/O failure still yields a usable id. It is cached in _viewerHostId, so it stays
            // stable for this process but changes on the next launch.
            return Guid.NewGuid().ToString("N"); // fallback: not persisted
        }
    }

    /// <summary>
    /// Claim a Connection ID. Returns (ok, result, error).
    /// </summary>
    public static async Task<(bool Ok, Result? Result, string? Error)> ConnectAsync(
        string connectionId,
        string passcode,
        string? accountIdToken = null)
    {
        try
        {
            var hostId   = ViewerHostId;
            // HMAC the hostId with the viewer key so a request cannot swap in
            // another device's identity.
            var hidSig   = Convert.ToHexString(HMACSHA256.HashData(
                Encoding.UTF8.GetBytes(FirebaseSecrets.ViewerHmacKey),
                Encoding.UTF8.GetBytes(hostId))).ToLowerInvariant();

            // Optional accountIdToken lets a signed-in viewer turn on per-minute billing.
            using var req = new StringContent(JsonSerializer.Serialize(
                string.IsNullOrEmpty(accountIdToken)
                    ? (object?)new { connectionId, passcode, viewerHostId = hostId, hidSig }
                    : new { connectionId, passcode, viewerHostId = hostId, hidSig, accountIdToken }),
                Encoding.UTF8, "application/json");

            using var resp = await Http.PostAsync(FirebaseSecrets.RequestConnectionUrl, req);
            var body = await resp.Content.ReadAsStringAsync();

            // Parsing happens before the status check. A non-JSON error body, such as an HTML
            // gateway page, throws here and surfaces as the parse exception's message instead of
            // "HTTP nnn".
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;

            if (!resp.IsSuccessStatusCode)
            {
                var err = root.TryGetProperty("error", out var e) ? e.GetString() : $"HTTP {(int)resp.StatusCode}";
                // Detectable rejection class for the UI layer. HTTP 403 also
                // covers other errors, so this rides the `reason` field, not
                // the status.
                if (root.TryGetProperty("reason", out var rs) && rs.GetString() == "cbiCommercial")
                    err = CommercialUseErrorPrefix + err;
                return (false, null, err);
            }

            // The "!" relies on a success response always carrying "token". If it is missing,
            // GetProperty throws and the outer catch returns the exception message as the error.
            var token      = root.GetProperty("token").GetString()!;
            var viewerUid = root.TryGetProperty("viewerUid", out var vu) ? vu.GetString() : null;
            Relay? relay   = null;
            if (root.TryGetProperty("relay", out var relayEl) &&
                relayEl.ValueKind == JsonValueKind.Object)
            {
                relay = new Relay(
                    relayEl.TryGetProperty("host", out var h)       ? h.GetString() ?? "" : "",
                    relayEl.TryGetProperty("port", out var p) && p.TryGetInt32(out var pi) ? pi : 443,
                    relayEl.TryGetProperty("username", out var u)   ? u.GetString() ?? "" : "",
                    relayEl.TryGetProperty("credential", out var c) ? c.GetString() ?? "" : ""
                );
            }

            // Exchange custom token for the viewer's own Firebase Auth session.
            // EVSARIX_AUTH_BASE, as in ObmeTix, points sign-in at a server on this machine that
            // serves /identitytoolkit.
            var identityToolkit = Environment.GetEnvironmentVariable("EVSARIX_AUTH_BASE") is { Length: > 0 } ab
                ? ab.TrimEnd('/') + "/identitytoolkit" : "https://identitytoolkit.googleapis.com";
            var signInUrl = $"{identityToolkit}/v1/accounts:signInWithCustomToken?key={FirebaseSecrets.ApiKey}";
            using var signInReq = new StringContent(JsonSerializer.Serialize(new { token = token, returnSecureToken = true }),
                                                    Encoding.UTF8, "application/json");
            using var signInResp = await Http.PostAsync(signInUrl, signInReq);
            var signInBody = await signInResp.Content.ReadAsStringAsync();
            if (!signInResp.IsSuccessStatusCode)
                return (false, null, $"sign-in failed: HTTP {(int)signInResp.StatusCode}");

            using var signInDoc = JsonDocument.Parse(signInBody);
            var signInRoot = signInDoc.RootElement;
            var idToken = signInRoot.TryGetProperty("idToken", out var it)       ? it.GetString() : null;
            var refreshToken = signInRoot.TryGetProperty("refreshToken", out var rt) ? rt.GetString() : null;

            // viewerUid comes from requestConnection, while both tokens come from sign-in. All
            // three must be non-empty before a Result is built, which is why Result's fields are
            // non-null.
            if (string.IsNullOrEmpty(idToken) || string.IsNullOrEmpty(refreshToken) || string.IsNullOrEmpty(viewerUid))
                return (false, null, "sign-in returned an incomplete token");

            // `cbi` is the Connect-by-ID session-length accounting snapshot;
            // absent when the backend does not send it.
            CbiInfo? cbi = null;
            // "cbi" is read from the requestConnection response, not the sign-in response. It is
            // parsed only after sign-in succeeds, so a failed sign-in discards it.
            if (root.TryGetProperty("cbi", out var cbiEl) &&
                cbiEl.ValueKind == JsonValueKind.Object)
            {
                bool cbiFree   = cbiEl.TryGetProperty("tier", out var tr) && tr.GetString() == "free";
                bool cbiEnf    = cbiEl.TryGetProperty("enforce", out var en) && en.ValueKind == JsonValueKind.True;
                long cbiRemain = cbiEl.TryGetProperty("remainingMs", out var rm) && rm.TryGetInt64(out var rmL) ? rmL : 0;
                // "locked" counts as set only when it is a non-empty array. A boolean, object or
                // empty array all read as unlocked.
                bool locked    = cbiEl.TryGetProperty("locked", out var lk) &&
                                 lk.ValueKind == JsonValueKind.Array && lk.GetArrayLength() > 0;
                long uaRemain  = cbiEl.TryGetProperty("unattendedRemainingMs", out var ua) && ua.TryGetInt64(out var uaL) ? uaL : 0;
                // Only enforced free-tier sessions are capped.
                cbi = new CbiInfo(cbiFree && cbiEnf && locked,
                                  cbiFree && cbiEnf ? cbiRemain : 0,
                                  cbiFree && cbiEnf && !locked,
                                  cbiFree && cbiEnf ? uaRemain : 0);
            }

            var ticket = root.TryGetProperty("cbiTicket", out var tk) &&
                         tk.ValueKind == JsonValueKind.String ? tk.GetString() : null;
            return (true, new Result(viewerUid, idToken, refreshToken, relay, cbi, ticket), null);
        }
        catch (Exception ex)
        {
            return (false, null, ex.Message);
        }
    }

    /// <summary>Host-set identity name for attended sessions (empty when unset).</summary>
    public static async Task<string> FetchHostnameAsync(string connectionId, string idToken)
    {
        try
        {
            // connectionId and idToken are interpolated without encoding, so characters that are
            // reserved in URLs would alter the path or query.
            var url = $"{FirebaseSecrets.DatabaseUrl}/connections/{connectionId}/host.json?auth={idToken}";
            using var respMsg = await Http.GetAsync(url).ConfigureAwait(false);
            // Any failure, including an unset hostname or a non-string value, yields "" so callers
            // can show a fallback without handling errors.
            if (!respMsg.IsSuccessStatusCode) return "";
            using var doc = JsonDocument.Parse(await respMsg.Content.ReadAsStringAsync().ConfigureAwait(false));
            if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                doc.RootElement.TryGetProperty("hostname", out var hn) &&
                hn.ValueKind == JsonValueKind.String)
                return hn.GetString() ?? "";
        }
        catch { /* non-fatal */ }
        return "";
    }

    /// <summary>
    /// Exchange a viewer refresh token for a fresh ID token.
    /// Returns null on any failure.
    /// </summary>
    public static async Task<string?> ExchangeRefreshTokenAsync(string refreshToken)
    {
        // This skips a network round trip that could only fail.
        if (string.IsNullOrEmpty(refreshToken)) return null;
        try
        {
            var content = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string?,string?>("grant_type",    "refresh_token"),
                new KeyValuePair<string?,string?>("refresh_token", refreshToken),
            });
            using var resp = await Http.PostAsync(FirebaseSecrets.SecureTokenUrl, content).ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return null;
            using var doc = JsonDocument.Parse(body);
            // The secure-token endpoint uses snake_case "id_token", unlike sign-in's "idToken". A
            // missing field also returns null.
            return doc.RootElement.TryGetProperty("id_token", out var idEl) ? idEl.GetString() : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Report consumed bytes to the backend ledger.
    /// Session-end callers MUST await this: a fire-and-forget post cut off at
    /// process exit never reaches the ledger.
    /// </summary>
    // Files/bytes moved, duration and file names ride on the same report.
    public static async Task<string> ReportUsageAsync(
        string idToken, long bytes, string connectionId, string route,
        int filesDown, int filesUp, long durationMs, long fileBytes = 0,
        IReadOnlyList<string>? filePaths = null, string viewerName = "", string hostName = "")
    {
        // Without a token there is nothing to attest, so nothing is sent and the marker "no-token"
        // is returned.
        if (string.IsNullOrEmpty(idToken)) return "no-token";
        try
        {
            // The reportUsage endpoint is derived by substituting into the requestConnection URL,
            // so it only works while that URL contains "requestConnection" literally.
            var url = FirebaseSecrets.RequestConnectionUrl.Replace("requestConnection", "reportUsage");
            var attestation = AppAttestation(idToken);
            using var req = new StringContent(JsonSerializer.Serialize(new
            {
                idToken = idToken,
                attestation = attestation,
                bytes = bytes,
                connectionId = connectionId,
                route = route,
                filesDown = filesDown,
                filesUp = filesUp,
                durationMs = durationMs,
                fileBytes = fileBytes,
                filePaths = filePaths ?? new List<string>(),
                viewerName = viewerName,
                hostName = hostName,
            }), Encoding.UTF8, "application/json");
            using var resp = await Http.PostAsync(url, req).ConfigureAwait(false);
            // Only the status text is returned. The response body is ignored, and non-success
            // statuses are not turned into errors here.
            return $"HTTP {(int)resp.StatusCode}";
        }
        catch (Exception ex) { return "error: " + ex.Message; }
    }

    /// <summary>
    /// Lowercase hex HMAC-SHA256 of the ID token's uid under the viewer key.
    /// </summary>
    public static string AppAttestation(string idToken)
    {
        var uid = UidFromIdToken(idToken);
        return Convert.ToHexString(HMACSHA256.HashData(
            Encoding.UTF8.GetBytes(FirebaseSecrets.ViewerHmacKey),
            Encoding.UTF8.GetBytes(uid))).ToLowerInvariant();
    }

    /// <summary>
    /// This decodes the payload without checking the signature. It only extracts the uid for the
    /// attestation, and any malformed token yields "" instead of throwing.
    /// </summary>
    private static string UidFromIdToken(string idToken)
    {
        try
        {
            var parts = idToken.Split('.');
            if (parts.Length < 2) return "";
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            // Base64url drops padding and uses '-' and '_'; restore both before
            // Convert.FromBase64String. Example: a 22-character payload gives 22 % 4 = 2, so "=="
            // is appended. A remainder of 1 is never valid base64, so it is left to throw and
            // reach the catch.
            switch (payload.Length % 4)
            {
                case 2: payload += "=="; break;
                case 3: payload += "="; break;
            }
            var bytes = Convert.FromBase64String(payload);
            using var json = JsonDocument.Parse(Encoding.UTF8.GetString(bytes));
            // "user_id" is read first and "sub" is the fallback. This uid is what the attestation
            // HMAC covers, so the order decides which claim the backend must match.
            if (json.RootElement.TryGetProperty("user_id", out var u) && u.ValueKind == JsonValueKind.String)
                return u.GetString() ?? "";
            if (json.RootElement.TryGetProperty("sub", out var s) && s.ValueKind == JsonValueKind.String)
                return s.GetString() ?? "";
            return "";
        }
        catch { return ""; }
    }
}
