/*
 * Signs a user in against the Identity Toolkit and Secure Token REST endpoints using plain
 * HttpClient calls, and keeps the refresh token as the only credential it saves. Each sign-in path
 * sends its response through FinishAsync. FinishAsync looks the account up and either commits the
 * session or, for an unverified password account, holds the refresh token in _pendingRefresh until
 * CheckVerifiedAsync sees emailVerified become true. Commit writes the token encrypted with DPAPI
 * for the current Windows user, and RestoreAsync reads it back at startup. ID tokens live only in
 * locals, so the restore and pending paths get a fresh one from the refresh token each time.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ObmeTix;

/// <summary>
/// Consumer account: email+password / Google sign-in against the Firebase Auth REST API
/// (pure C#, no Firebase SDK), email verification, password reset, and a durable session
/// on this machine.
/// </summary>
internal sealed class AccountAuth
{
    private const string ApiKey = "YOUR_FIREBASE_WEB_API_KEY";
    /// <summary>
    /// Built once when the type initializes, so EVSARIX_AUTH_BASE must be set before this class is
    /// first used; the securetoken URL in RefreshAsync is rebuilt on every call instead.
    /// </summary>
    private static readonly string IdentityToolkit = AuthBase("identitytoolkit") + "/v1/";
    /// <summary>
    /// Shared by every request. When the 20-second timeout fires, it throws an exception that
    /// PostAsync and RefreshAsync catch and turn into an error result.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    // Durable refresh capability for this machine (DPAPI, scoped to the current Windows user).
    private static readonly string StorePath = Path.Combine(AppPaths.DataDir, "account.dat");

    /// <summary>
    /// Ok is true only after Commit. Ok false with NeedsVerification true means a pending,
    /// unverified session, and Error is null in that case.
    /// </summary>
    public sealed record Result(bool Ok, string? Error = null, bool NeedsVerification = false);

    /// <summary>
    /// Set only by Commit or a successful restore and cleared by SignOut, so a non-null value means
    /// a committed session.
    /// </summary>
    public string? RefreshToken { get; private set; }
    public string? Email { get; private set; }

    /// <summary>Silent restore at startup. The capability is the refresh token; identity is
    /// re-read with lookup. False = no (or expired) session.</summary>
    public async Task<bool> RestoreAsync()
    {
        try
        {
            if (!File.Exists(StorePath)) return false;
            // Unprotect throws for a file written by another Windows user or a damaged file; the
            // catch below turns that into false.
            var json = Encoding.UTF8.GetString(ProtectedData.Unprotect(
                File.ReadAllBytes(StorePath), null, DataProtectionScope.CurrentUser));
            using var doc = JsonDocument.Parse(json);
            // GetProperty throws if "rt" is missing, and GetString throws if it is not a string;
            // both are caught below.
            var rt = doc.RootElement.GetProperty("rt").GetString();
            if (string.IsNullOrEmpty(rt)) return false;
            var (idToken, _) = await RefreshAsync(rt);
            if (idToken is null) return false; // token revoked / expired: re-auth
            var (email, verified, provider) = await LookupAsync(idToken);
            // Only password accounts are held to verification, so a Google session restores
            // whatever emailVerified says.
            if (provider == "password" && !verified) return false;
            // State is assigned only after both network calls return, so a failed restore leaves
            // the properties as they were.
            RefreshToken = rt;
            Email = email;
            return true;
        }
        catch (Exception ex)
        {
            IxbeNex.TrayLog.Info("[auth] restore failed: " + ex.Message);
            return false;
        }
    }

    public async Task<Result> SignInWithPasswordAsync(string email, string password)
    {
        // returnSecureToken asks for the idToken and refreshToken that FinishAsync requires; the
        // anonymous members serialize under these exact names.
        var (ok, root, err) = await PostAsync("accounts:signInWithPassword", new
        {
            email, password, returnSecureToken = true
        });
        return ok ? await FinishAsync(root, "password") : new Result(false, err);
    }

    public async Task<Result> CreateAccountAsync(string email, string password)
    {
        var (ok, root, err) = await PostAsync("accounts:signUp", new
        {
            email, password, returnSecureToken = true
        });
        // A fresh account is unverified by definition: straight to the verify state.
        return ok ? await FinishAsync(root, "password") : new Result(false, err);
    }

    /// <summary>Google via the system browser + loopback redirect (Google blocks OAuth in
    /// embedded webviews).</summary>
    public async Task<Result> SignInWithGoogleAsync(CancellationToken ct)
    {
        // A failure that carries no error text is reported as a cancellation.
        var (ok, idToken, err) = await IxbeNex.GoogleOAuthLoopback.SignInAsync(ct);
        if (!ok || string.IsNullOrEmpty(idToken))
            return new Result(false, err ?? "Google sign-in was cancelled.");
        // The Google ID token travels form-encoded inside postBody, which is why it is escaped
        // before it is appended.
        var (ok2, root, e2) = await PostAsync("accounts:signInWithIdp", new
        {
            postBody = "id_token=" + Uri.EscapeDataString(idToken) + "&providerId=google.com",
            requestUri = "http://localhost",
            returnSecureToken = true,
            returnIdpCredential = true
        });
        // Passing "google.com" makes FinishAsync skip the verification gate and commit straight
        // away.
        return ok2 ? await FinishAsync(root, "google.com") : new Result(false, e2);
    }

    public async Task<string?> SendPasswordResetAsync(string email)
    {
        var (ok, _, err) = await PostAsync("accounts:sendOobCode", new
        {
            requestType = "PASSWORD_RESET", email
        });
        // Null means the mail was requested; otherwise the text comes from Friendly.
        // SendVerificationAsync follows the same convention.
        return ok ? null : err;
    }

    /// <summary>Send the address-confirmation mail for the pending unverified session.</summary>
    public async Task<string?> SendVerificationAsync()
    {
        // Works only between FinishAsync parking a session and Commit or SignOut clearing it.
        if (_pendingRefresh is null) return "Sign in again.";
        // The sign-in ID token was not kept, so a new one is minted from the pending refresh
        // token.
        var (idToken, _) = await RefreshAsync(_pendingRefresh);
        if (idToken is null) return "Sign in again.";
        var (ok, _, err) = await PostAsync("accounts:sendOobCode", new
        {
            requestType = "VERIFY_EMAIL", idToken
        });
        return ok ? null : err;
    }

    /// <summary>Verify gate after "send": re-read emailVerified with the pending session. On
    /// verified, the session commits. <c>result.NeedsVerification</c> stays true while unverified.</summary>
    public async Task<Result> CheckVerifiedAsync()
    {
        if (_pendingRefresh is null) return new Result(false, "Sign in again.");
        var (idToken, _) = await RefreshAsync(_pendingRefresh);
        if (idToken is null) return new Result(false, "Sign in again.");
        var (email, verified, _) = await LookupAsync(idToken);
        if (!verified) return new Result(false,
            "Not verified yet. Open the link in the email we sent, then try again.",
            NeedsVerification: true);
        // Email comes from this lookup rather than PendingEmail; Commit clears both pending fields
        // and saves the token.
        Commit(_pendingRefresh, email);
        return new Result(true);
    }

    public string? PendingEmail { get; private set; }

    /// <summary>Drop this machine's session.</summary>
    public void SignOut()
    {
        // Committed and pending state are both cleared, so later verification calls answer "Sign
        // in again."
        RefreshToken = null;
        Email = null;
        _pendingRefresh = null;
        PendingEmail = null;
        try { File.Delete(StorePath); }
        catch { /* already gone */ }
    }

    private string? _pendingRefresh;

    // ===== helpers =====

    private async Task<Result> FinishAsync(JsonElement root, string provider)
    {
        // Str returns null for missing or non-string values, so a malformed success body ends here
        // instead of throwing.
        var idToken = Str(root, "idToken");
        var refresh = Str(root, "refreshToken");
        if (idToken is null || refresh is null)
            return new Result(false, "Sign-in didn't complete. Try again.");
        // A failed lookup reports unverified, so for a password account it lands in the pending
        // branch.
        var (email, verified, _) = await LookupAsync(idToken);
        if (provider == "password" && !verified)
        {
            // Pending: hold the session until they confirm the address (check gate). Send the
            // confirmation mail now.
            _pendingRefresh = refresh;
            PendingEmail = email;
            // The outcome of this send is discarded; the user can request the mail again through
            // SendVerificationAsync.
            await PostAsync("accounts:sendOobCode", new { requestType = "VERIFY_EMAIL", idToken });
            return new Result(false, NeedsVerification: true);
        }
        Commit(refresh, email);
        return new Result(true);
    }

    private void Commit(string refresh, string? email)
    {
        RefreshToken = refresh;
        Email = email;
        _pendingRefresh = null;
        PendingEmail = null;
        try
        {
            // Only the refresh token is saved; the email is read again through lookup on restore.
            var payload = JsonSerializer.Serialize(new { rt = refresh });
            // With CurrentUser scope, only the same Windows user can decrypt the file. If the
            // write fails, the in-memory session still stands for this run.
            File.WriteAllBytes(StorePath, ProtectedData.Protect(
                Encoding.UTF8.GetBytes(payload), null, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex)
        {
            IxbeNex.TrayLog.Info("[auth] couldn't save sign-in: " + ex.Message);
        }
        IxbeNex.TrayLog.Info("[auth] signed in");
    }

    private static async Task<(string? IdToken, string? Error)> RefreshAsync(string refreshToken)
    {
        try
        {
            // The securetoken endpoint takes a form-encoded grant and answers in snake_case
            // (id_token), unlike the camelCase identitytoolkit replies.
            using var resp = await Http.PostAsync(
                AuthBase("securetoken") + "/v1/token?key=" + ApiKey,
                new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["grant_type"] = "refresh_token",
                    ["refresh_token"] = refreshToken
                }));
            var s = await resp.Content.ReadAsStringAsync();
            // The raw error body is returned, but callers here only check whether the token is
            // null.
            if (!resp.IsSuccessStatusCode) return (null, s);
            using var doc = JsonDocument.Parse(s);
            return (Str(doc.RootElement, "id_token"), null);
        }
        catch (Exception ex) { return (null, ex.Message); }
    }

    /// <summary>
    /// EVSARIX_AUTH_BASE, when set, points the Google services at a stand-in that serves each one
    /// under /&lt;service&gt;; empty means the real address.
    /// </summary>
    internal static string AuthBase(string service)
    {
        var b = Environment.GetEnvironmentVariable("EVSARIX_AUTH_BASE");
        return b != null && b.Length > 0 ? b.TrimEnd('/') + "/" + service : "https://" + service + ".googleapis.com";
    }

    private static async Task<(string? Email, bool Verified, string? Provider)> LookupAsync(string idToken)
    {
        var (ok, root, _) = await PostAsync("accounts:lookup", new { idToken });
        // Every failure (non-success reply, missing users, empty array) yields nulls and false,
        // which callers treat as unverified.
        if (!ok || !root.TryGetProperty("users", out var users) || users.GetArrayLength() == 0)
            return (null, false, null);
        var u = users[0];
        // Only a JSON true counts as verified; a missing value, false or a string all give false.
        var verified = u.TryGetProperty("emailVerified", out var ev)
                       && ev.ValueKind == JsonValueKind.True;
        string? provider = null;
        // Only the first linked provider is read.
        if (u.TryGetProperty("providerUserInfo", out var pui) && pui.GetArrayLength() > 0)
            provider = Str(pui[0], "providerId");
        return (Str(u, "email"), verified, provider);
    }

    private static async Task<(bool Ok, JsonElement Body, string? Error)> PostAsync(string method, object body)
    {
        try
        {
            using var resp = await Http.PostAsync(
                IdentityToolkit + method + "?key=" + ApiKey,
                new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"));
            var s = await resp.Content.ReadAsStringAsync();
            // An empty body is parsed as {} so the error lookup still works. Clone is needed
            // because root is used after the JsonDocument is disposed.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(s) ? "{}" : s);
            var root = doc.RootElement.Clone();
            if (resp.IsSuccessStatusCode) return (true, root, null);
            // For example, the message "WEAK_PASSWORD : Password should be at least 6 characters"
            // is reduced to "WEAK_PASSWORD" by Friendly's split on the first space.
            var code = root.TryGetProperty("error", out var e) ? (Str(e, "message") ?? "") : "";
            return (false, root, Friendly(code));
        }
        catch (Exception ex)
        {
            // A default JsonElement has kind Undefined, and callers check Ok before reading it.
            return (false, default, "Couldn't reach the sign-in service. Check your internet connection. (" + ex.Message + ")");
        }
    }

    // Firebase error codes mapped to friendly messages. Unknown codes pass through with the
    // code visible.
    private static string Friendly(string code) => code.Split(' ')[0] switch
    {
        "EMAIL_NOT_FOUND" or "INVALID_PASSWORD" or "INVALID_LOGIN_CREDENTIALS"
            => "Wrong email or password.",
        "USER_DISABLED" => "This account has been disabled.",
        "EMAIL_EXISTS" => "An account with this email already exists. Sign in instead.",
        "WEAK_PASSWORD" => "Choose a password with at least 6 characters.",
        "INVALID_EMAIL" => "Enter a valid email address.",
        "TOO_MANY_ATTEMPTS_TRY_LATER" => "Too many attempts. Wait a few minutes and try again.",
        "MISSING_PASSWORD" => "Enter your password.",
        "" => "Sign-in failed. Try again.",
        var c => "Sign-in failed (" + c + ")."
    };

    /// <summary>
    /// The Object check makes a default or non-object element return null instead of throwing.
    /// </summary>
    private static string? Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var p)
           && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
}
