using System.Diagnostics;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;

namespace LorveLor.Tests;

/// <summary>
/// The stand-in backend (stubs/Backend, copied beside the tests by the project reference), started
/// once for the run because FirebaseSecrets reads the viewer's settings once per process. Tests
/// play the technician, the customer and the host through its REST calls.
/// </summary>
internal static class StandIn
{
    public const string HmacKey = "test-viewer-hmac-key";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    public static readonly string Url = Start();

    private static string Start()
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "Backend.dll"), "--urls", "http://127.0.0.1:0" }) psi.ArgumentList.Add(a);
        psi.Environment["EVSARIX_VIEWER_HMAC_KEY"] = HmacKey;
        psi.Environment["EVSARIX_BACKEND_TEST_CALLS"] = "1";
        var p = Process.Start(psi)!;
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { p.Kill(); } catch { } };
        // Port 0: Kestrel picks a free port and names it in its start-up log.
        string? line;
        while ((line = p.StandardOutput.ReadLine()) != null && !line.Contains("Now listening on: ")) { }
        var url = line?.Split("Now listening on: ")[1].Trim() ?? throw new InvalidOperationException("the stand-in didn't start");
        _ = p.StandardOutput.ReadToEndAsync();   // keep its pipe drained
        foreach (var (k, v) in new[]
                 {
                     ("EVSARIX_VIEWER_HMAC_KEY", HmacKey), ("EVSARIX_DATABASE_URL", url + "/rtdb"),
                     ("EVSARIX_REQUEST_CONNECTION_URL", url + "/requestConnection"),
                     ("EVSARIX_SECURETOKEN_URL", url + "/securetoken/v1/token?key=test"),
                     ("EVSARIX_AUTH_BASE", url), ("EVSARIX_SESSION_TICKET_URL", url + "/issueSessionTicket"),
                 })
            Environment.SetEnvironmentVariable(k, v);
        return url;
    }

    public static async Task<JsonObject> PostAsync(string path, object body)
    {
        using var resp = await Http.PostAsJsonAsync(Url + "/" + path, body);
        return JsonNode.Parse(await resp.Content.ReadAsStringAsync())!.AsObject();
    }

    /// <summary>A new account on the stand-in: (uid, idToken, refreshToken, email).</summary>
    public static async Task<(string Uid, string IdToken, string RefreshToken, string Email)> SignUpAsync()
    {
        var email = $"t{Guid.NewGuid():N}@example.com";
        var r = await PostAsync("identitytoolkit/v1/accounts:signUp?key=test", new { email, password = "secret1", returnSecureToken = true });
        return ((string)r["localId"]!, (string)r["idToken"]!, (string)r["refreshToken"]!, email);
    }

    /// <summary>A technician's support session that the customer has opened: ready for the viewer.</summary>
    public static async Task<(string ConnId, string Passcode)> ReadySessionAsync(string pc = "CUSTOMER-PC")
    {
        var tech = await SignUpAsync();
        await PostAsync("control/team", new { email = tech.Email });
        var code = (string)(await PostAsync("supportCreate", new { idToken = tech.IdToken }))["code"]!;
        var open = await PostAsync("control/customer/open", new { code, user = "Ann", pc });
        return ((string)open["connectionId"]!, (string)open["passcode"]!);
    }

    /// <summary>A Realtime Database call as the host would make it.</summary>
    public static async Task<JsonNode?> DbAsync(HttpMethod method, string path, string idToken, object? body = null)
    {
        using var req = new HttpRequestMessage(method, $"{Url}/rtdb/{path}.json?auth={idToken}")
            { Content = body is null ? null : JsonContent.Create(body) };
        using var resp = await Http.SendAsync(req);
        resp.EnsureSuccessStatusCode();
        return JsonNode.Parse(await resp.Content.ReadAsStringAsync());
    }
}

/// <summary>
/// The viewer keeps host pins and viewer_id.txt in the user's data folder; before any viewer class
/// reads it, this run's is a temporary folder of its own, removed when the run ends.
/// </summary>
internal static class TestDataFolder
{
    [ModuleInitializer]
    internal static void Use()
    {
        var dir = Path.Combine(Path.GetTempPath(), "lorvelor-tests-" + Guid.NewGuid().ToString("N")[..8]);
        // GetFolderPath answers "" for a folder that doesn't exist yet.
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(dir, true); } catch { } };
    }
}
