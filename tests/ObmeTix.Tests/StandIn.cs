using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObmeTix.Tests;

[CollectionDefinition("app")]
public class AppCollection : ICollectionFixture<StandIn> { }

/// <summary>
/// Starts the built stubs/Backend on a free port and points the app's settings at it (and its
/// data folder at a temporary one) before any app class reads them. Also puts a stand-in
/// xdg-open first on PATH that records the URLs the app opens.
/// </summary>
public sealed class StandIn : IDisposable
{
    public static string Base = "", Temp = "";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static int _n;
    private readonly Process _backend;

    private static string Meta(string key) => typeof(StandIn).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == key).Value!;
    public static string DataDir => Path.Combine(Temp, "data", "ValriDex Quick Support");
    public static string ViewerLog => Path.Combine(Temp, "viewer.log");
    public static string OpenedLog => Path.Combine(Temp, "opened.log");

    public StandIn()
    {
        Temp = Path.Combine(Path.GetTempPath(), "obmetix-tests-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(Path.Combine(Temp, "bin"));

        // Port 0: Kestrel picks a free port and names it in its start-up log.
        var psi = new ProcessStartInfo("dotnet", $"\"{Meta("BackendDll")}\" --urls http://127.0.0.1:0") { UseShellExecute = false, RedirectStandardOutput = true };
        psi.EnvironmentVariables["EVSARIX_BACKEND_LOG"] = Path.Combine(Temp, "backend.log");
        psi.EnvironmentVariables["EVSARIX_BACKEND_TEST_CALLS"] = "1";
        _backend = Process.Start(psi)!;
        string? line;
        while ((line = _backend.StandardOutput.ReadLine()) != null && !line.Contains("Now listening on: ")) { }
        Base = line?.Substring(line.IndexOf("http", StringComparison.Ordinal)).Trim() ?? throw new InvalidOperationException("the stand-in didn't start");
        _ = _backend.StandardOutput.ReadToEndAsync();   // keep its pipe drained

        var opener = Path.Combine(Temp, "bin", "xdg-open");
        File.WriteAllText(opener, $"#!/bin/sh\necho \"$1\" >> '{OpenedLog}'\n");
        Process.Start("chmod", $"+x \"{opener}\"")!.WaitForExit();
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Temp, "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Temp, "data"));
        Environment.SetEnvironmentVariable("EVSARIX_AUTH_BASE", Base);
        Environment.SetEnvironmentVariable("EVSARIX_SUPPORT_FN_BASE", Base);
        Environment.SetEnvironmentVariable("EVSARIX_QS_VIEWER", Path.Combine(Meta("RepoRoot"), "stubs", "viewer-standin"));
        Environment.SetEnvironmentVariable("EVSARIX_VIEWER_STANDIN_LOG", ViewerLog);
    }

    public void Dispose()
    {
        try { _backend.Kill(); } catch { }
        try { Directory.Delete(Temp, true); } catch { }
    }

    /// <summary>Each test starts as a first start: no saved account or session, no records.</summary>
    public static void Fresh()
    {
        foreach (var f in new[] { Path.Combine(DataDir, "account.dat"), Path.Combine(DataDir, "support-session.json"), ViewerLog, OpenedLog })
            File.Delete(f);
    }

    public static string NewEmail() => $"t{Interlocked.Increment(ref _n)}-{Guid.NewGuid().ToString("N").Substring(0, 6)}@example.com";

    public static (int Status, JsonElement Body) Post(string path, object body)
    {
        var r = Http.PostAsync(Base + "/" + path, new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")).Result;
        var s = r.Content.ReadAsStringAsync().Result;
        return ((int)r.StatusCode, JsonDocument.Parse(s.Length == 0 ? "{}" : s).RootElement.Clone());
    }

    public static string[] Outbox(string email)
        => JsonDocument.Parse(Http.GetStringAsync(Base + "/control/outbox?email=" + Uri.EscapeDataString(email)).Result)
            .RootElement.EnumerateArray().Select(m => m.GetProperty("kind").GetString() + " " + m.GetProperty("link").GetString()).ToArray();

    public static void Get(string url) => Assert.True(Http.GetAsync(url).Result.IsSuccessStatusCode, url);

    /// <summary>A password account made the way a user would (sign-up, then the mailed link).</summary>
    public static (string Email, string Password) Account(bool team = false)
    {
        var email = NewEmail();
        var (st, b) = Post("identitytoolkit/v1/accounts:signUp", new { email, password = "secret1", returnSecureToken = true });
        Assert.Equal(200, st);
        Post("identitytoolkit/v1/accounts:sendOobCode", new { requestType = "VERIFY_EMAIL", idToken = b.GetProperty("idToken").GetString() });
        Get(Outbox(email).Last().Split(' ')[1]);
        if (team) Assert.Equal(200, Post("control/team", new { email }).Status);
        return (email, "secret1");
    }
}
