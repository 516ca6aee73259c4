using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace LorveLor.Tests;

// The file browser over the LAN: BrowseClient in REST mode, driven as MainWindow.FileBrowser drives
// it, against a listener that plays the host's /files API over a temporary folder.
public sealed class BrowseTests : IDisposable
{
    /// <summary>
    /// Dispose deletes the temporary folder and everything under it, including the test's "local"
    /// folder.
    /// </summary>
    private readonly string _tmp = Directory.CreateTempSubdirectory().FullName;
    private readonly HttpListener _http = new();
    private readonly string _url;
    private int _listStatus = 200;

    public BrowseTests()
    {
        // Port 0 makes the OS pick a free port, which is then released so HttpListener can bind
        // it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _http.Prefixes.Add(_url);
        _http.Start();
        _ = ServeAsync();
    }

    // The host's side: roots are the temporary folder, paths are its real paths.
    private async Task ServeAsync()
    {
        while (true)
        {
            var c = await _http.GetContextAsync();
            var q = c.Request;
            // Only the token passed to EnableLanMode in Client() gets through; anything else gets
            // 401.
            if (q.Headers["Authorization"] != "Bearer tok") c.Response.StatusCode = 401;
            else if (q.Url!.AbsolutePath == "/files" && _listStatus == 200)
            {
                var dir = q.Headers["X-File-Path"]!;
                // "/" gives the roots: the temporary folder as one directory. Any other path lists
                // files only, so the "local" subfolder never shows up in a listing.
                var items = dir == "/" ? [new { name = _tmp, is_directory = true, size = 0L }]
                    : new DirectoryInfo(dir).GetFiles().Select(f => new { name = f.Name, is_directory = false, size = f.Length }).ToArray();
                await JsonSerializer.SerializeAsync(c.Response.OutputStream, items);
            }
            else if (q.Url.AbsolutePath == "/files/download")
                await using (var f = File.OpenRead(q.QueryString["path"]!)) await f.CopyToAsync(c.Response.OutputStream);
            else if (q.Url.AbsolutePath == "/files/upload")
                await using (var f = File.Create(q.QueryString["path"]!)) await q.InputStream.CopyToAsync(f);
            else c.Response.StatusCode = _listStatus;
            c.Response.Close();
        }
    }

    // As on the LAN path, where the viewer has no Firebase signalling.
    private BrowseClient Client()
    {
        var client = new BrowseClient(null!, _ => { }, () => false);
        client.EnableLanMode(_url, "tok", null);
        // Roots are asked for only once the client reports Ready, as FileBrowser does.
        client.Ready += client.RequestRoots;
        return client;
    }

    [Fact]
    public async Task A_folder_lists_and_one_file_goes_each_way()
    {
        File.WriteAllText(Path.Combine(_tmp, "host.txt"), "from host");
        var local = Directory.CreateDirectory(Path.Combine(_tmp, "local")).FullName;
        File.WriteAllText(Path.Combine(local, "mine.txt"), "from viewer");
        await using var client = Client();
        var roots = new TaskCompletionSource<List<FileEntry>>();
        var listed = new TaskCompletionSource<(string, List<FileEntry>)>();
        var ended = new TaskCompletionSource<(bool, string)>();
        client.RootsReceived += roots.SetResult;
        client.ListReceived += (path, entries, _) => listed.SetResult((path, entries));
        client.TransferEnded += (_, ok, why) => ended.SetResult((ok, why));
        await client.StartAsync();

        var root = Assert.Single(await roots.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        // A root comes back as a drive, with a trailing "/" added to the host's path.
        Assert.Equal((true, _tmp + "/"), (root.IsDrive, root.FullPath));
        client.ListDir(root.FullPath);
        var (path, entries) = await listed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        var file = Assert.Single(entries);
        // 9 is the length of "from host".
        Assert.Equal((root.FullPath, "host.txt", 9L), (path, file.Name, file.SizeBytes));

        client.Download([file.FullPath], local, overwrite: true, file.SizeBytes);
        Assert.Equal((true, "done"), await ended.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal("from host", File.ReadAllText(Path.Combine(local, "host.txt")));

        // A TaskCompletionSource can be set only once, so the upload needs a new one.
        ended = new();
        // 11 is the length of "from viewer".
        client.Upload([Path.Combine(local, "mine.txt")], path, overwrite: true, 11);
        Assert.Equal((true, "done"), await ended.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal("from viewer", File.ReadAllText(Path.Combine(_tmp, "mine.txt")));
    }

    [Fact]
    public async Task A_listing_the_host_refuses_is_reported_as_an_error()
    {
        // Set before the client starts, so the first roots request already gets 403.
        _listStatus = 403;
        await using var client = Client();
        var error = new TaskCompletionSource<string>();
        client.ListError += error.SetResult;
        // If roots arrive instead, the assert fails at once rather than timing out.
        client.RootsReceived += _ => error.SetResult("roots");
        await client.StartAsync();

        Assert.Equal("Cannot open this folder (403).", await error.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    public void Dispose()
    {
        _http.Close();
        Directory.Delete(_tmp, true);
    }
}
