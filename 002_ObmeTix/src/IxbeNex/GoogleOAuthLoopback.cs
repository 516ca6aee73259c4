using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace IxbeNex;

/// <summary>
/// Google sign-in in the system browser with a loopback redirect: Google refuses OAuth in
/// embedded webviews. The code comes back to a one-off listener on 127.0.0.1 and is traded for
/// an id_token, which AccountAuth hands to Firebase.
/// </summary>
internal static class GoogleOAuthLoopback
{
    private const string ClientId = "YOUR_GOOGLE_OAUTH_CLIENT_ID.apps.googleusercontent.com";
    // Google gives desktop clients a secret that can't be kept secret; PKCE is what binds the code
    // to this process.
    private const string ClientSecret = "YOUR_GOOGLE_OAUTH_CLIENT_SECRET";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    // EVSARIX_AUTH_BASE, when set, points sign-in at a stand-in that serves Google's two endpoints
    // under /google/.
    private static readonly string? StandIn = Environment.GetEnvironmentVariable("EVSARIX_AUTH_BASE") is { Length: > 0 } b ? b.TrimEnd('/') + "/google" : null;
    private static readonly string AuthEndpoint = StandIn != null ? StandIn + "/auth" : "https://accounts.google.com/o/oauth2/v2/auth";
    private static readonly string TokenEndpoint = StandIn != null ? StandIn + "/token" : "https://oauth2.googleapis.com/token";

    /// <summary>Cancelling <paramref name="ct"/> stops the wait for the browser and returns no error.</summary>
    public static async Task<(bool Ok, string? IdToken, string? Error)> SignInAsync(CancellationToken ct)
    {
        // Port 0: the system picks a free port, so two apps never race for one.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var redirect = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
            var state = Base64Url(Random(16));
            var verifier = Base64Url(Random(32));
            string challenge;
            using (var sha = SHA256.Create()) challenge = Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
            var url = AuthEndpoint + "?response_type=code&scope=openid%20email%20profile" +
                      "&client_id=" + Uri.EscapeDataString(ClientId) + "&redirect_uri=" + Uri.EscapeDataString(redirect) +
                      "&state=" + state + "&code_challenge=" + challenge + "&code_challenge_method=S256";

            var reply = new TaskCompletionSource<(string? Code, string? Error)>();
            _ = AcceptAsync(listener, state, reply);
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch
            {
                // Mono's shell-execute of a URL fails on Linux even where xdg-open is installed.
                try { Process.Start("xdg-open", "\"" + url + "\""); }
                catch (Exception ex) { return (false, null, "Couldn't open your browser: " + ex.Message); }
            }
            TrayLog.Info("[google] waiting for the browser on " + redirect);

            (string? Code, string? Error) got;
            using (ct.Register(() => reply.TrySetCanceled()))
            {
                try { got = await reply.Task; }
                catch (OperationCanceledException) { return (false, null, null); }
            }
            if (got.Code == null) return (false, null, "Google sign-in failed (" + got.Error + ").");

            using var resp = await Http.PostAsync(TokenEndpoint, new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code",
                ["code"] = got.Code,
                ["redirect_uri"] = redirect,
                ["client_id"] = ClientId,
                ["client_secret"] = ClientSecret,
                ["code_verifier"] = verifier,
            }), ct);
            var s = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode) return (false, null, $"Google sign-in failed (HTTP {(int)resp.StatusCode}).");
            using var doc = JsonDocument.Parse(s);
            var idToken = doc.RootElement.TryGetProperty("id_token", out var t) ? t.GetString() : null;
            return idToken != null ? (true, idToken, null) : (false, null, "Google sent no identity. Try again.");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return (false, null, null); }
        catch (Exception ex)
        {
            TrayLog.Info("[google] sign-in failed: " + ex.Message);
            return (false, null, "Couldn't reach Google. Check your internet connection. (" + ex.Message + ")");
        }
        finally { listener.Stop(); }
    }

    // Each connection is served on its own, so a browser's idle pre-connect can't block the real
    // redirect. Ends when the listener stops.
    private static async Task AcceptAsync(TcpListener listener, string state, TaskCompletionSource<(string?, string?)> reply)
    {
        try
        {
            while (true) _ = ServeAsync(await listener.AcceptTcpClientAsync(), state, reply);
        }
        catch { /* listener stopped */ }
    }

    private static async Task ServeAsync(TcpClient client, string state, TaskCompletionSource<(string?, string?)> reply)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.ASCII);
                // "GET /?state=…&code=… HTTP/1.1"; the headers are read so the browser sees its
                // request taken before the answer.
                var target = (await reader.ReadLineAsync())?.Split(' ') is { Length: >= 2 } parts ? parts[1] : "";
                while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
                var q = Query(target);
                // Only the redirect carrying this attempt's state counts; anything else (a
                // favicon, a stale tab) gets a 404.
                bool ours = q.TryGetValue("state", out var st) && st == state && (q.ContainsKey("code") || q.ContainsKey("error"));
                var body = ours
                    ? "<html><body style=\"font-family:sans-serif\"><h3>" + (q.ContainsKey("code") ? "You're signed in." : "Sign-in was cancelled.") +
                      "</h3><p>You can close this tab and return to ValriDex Quick Support.</p></body></html>"
                    : "Not found";
                var bytes = Encoding.UTF8.GetBytes(body);
                var head = Encoding.ASCII.GetBytes($"HTTP/1.1 {(ours ? "200 OK" : "404 Not Found")}\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n");
                await stream.WriteAsync(head, 0, head.Length);
                await stream.WriteAsync(bytes, 0, bytes.Length);
                if (ours) reply.TrySetResult((q.TryGetValue("code", out var c) ? c : null, q.TryGetValue("error", out var e) ? e : null));
            }
            catch { /* a dropped connection is the browser's business */ }
        }
    }

    private static Dictionary<string, string> Query(string target)
    {
        var d = new Dictionary<string, string>();
        var i = target.IndexOf('?');
        if (i < 0) return d;
        foreach (var pair in target.Substring(i + 1).Split('&'))
        {
            var kv = pair.Split(new[] { '=' }, 2);
            d[Uri.UnescapeDataString(kv[0])] = kv.Length > 1 ? Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : "";
        }
        return d;
    }

    private static byte[] Random(int n)
    {
        var b = new byte[n];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
        return b;
    }

    private static string Base64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
