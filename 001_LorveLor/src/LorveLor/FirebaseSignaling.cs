/*
 * Exchanges JSON messages with a remote peer through the Firebase Realtime Database REST API,
 * authenticated by an ID token passed in the query string. Outbound messages are POSTed to a to_pc
 * node, and inbound messages are read from a server-sent-events stream on a to_mobile or to_viewer
 * node. Each inbound message is raised through MessageReceived and then deleted. An instance works
 * either under users/{uid}/pcs/{room} or, when built by ForConnection, under connections/{id}.
 * StartAsync must run before anything is received. Token refreshes can happen on any call path and
 * share the mutable ID token, its expiry and the rotating refresh token. Room-mode sends also
 * attach a session ticket, which is cached in memory and on disk. DisposeAsync stops the listener
 * and clears the shared auth state this instance set.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.IO;
using System;
namespace LorveLor
{

/// <summary>
/// Talks to the phone via Firebase Realtime Database using plain REST + SSE.
/// No Firebase SDK — just HttpClient with ID token auth.
/// </summary>
internal sealed class FirebaseSignaling : IAsyncDisposable
{
    private static string ApiKey => FirebaseSecrets.ApiKey;
    private static string DatabaseUrl => FirebaseSecrets.DatabaseUrl;
    private readonly string _roomCode;
    private readonly string _deviceId;
    /// <summary>
    /// These fields are overwritten by RefreshTokenAsync from each token response. An expiry of
    /// MinValue makes the first EnsureTokenValidAsync call refresh.
    /// </summary>
    private string _uid;
    private string _refreshToken;
    private string _idToken;
    private DateTime _idTokenExpiry = DateTime.MinValue;
    /// <summary>
    /// Used for the short requests: sends, deletes, version reads and token refreshes. It allows at
    /// most 4 connections per server and drops pooled connections idle for 30 s.
    /// </summary>
    private readonly HttpClient _http = new(new SocketsHttpHandler
    {
        MaxConnectionsPerServer = 4,
        PooledConnectionIdleTimeout = TimeSpan.FromSeconds(30),
    });
    /// <summary>
    /// A separate client for the long-lived event stream, so that its infinite timeout and
    /// keep-alive pings do not apply to the short requests.
    /// </summary>
    private readonly HttpClient _sseHttp;
    /// <summary>
    /// Message keys already dispatched on the current stream connection. The set is emptied on each
    /// reconnect and whenever it grows past 500 entries.
    /// </summary>
    private readonly HashSet<string> _processedKeys = new();
    private CancellationTokenSource? _cts;
    private Task? _listenTask;
    /// <summary>
    /// Selects the connections/{id} paths in InboundBasePath and OutboundUrl. In room mode
    /// _connectionId stays empty.
    /// </summary>
    private bool _connMode;
    private string _connectionId = "";
    // EVSARIX_SESSION_TICKET_URL points the ticket function at a server on this machine.
    private static readonly string TicketUrl =
        Environment.GetEnvironmentVariable("EVSARIX_SESSION_TICKET_URL") is { Length: > 0 } tu ? tu : "https://session-tickets.example/issueSessionTicket";
    /// <summary>
    /// Shared by all instances. The 6 s timeout applies to each ticket request separately,
    /// including a hedged second one.
    /// </summary>
    private static readonly HttpClient TicketHttp = new()
    {
        Timeout = TimeSpan.FromSeconds(6),
    };
    private string? _ticket;
    private DateTimeOffset _ticketExp;
    /// <summary>
    /// Once a send carrying a ticket fails, this flag stays set for the life of the instance, and
    /// no further tickets are fetched or sent.
    /// </summary>
    private bool _ticketsRejected;
    /// <summary>
    /// Backoff deadline after a failed ticket fetch. Until it passes, GetSessionTicketAsync returns
    /// whatever ticket it already holds, possibly null.
    /// </summary>
    private DateTime _ticketRetryAfter = DateTime.MinValue;
    /// <summary>
    /// Serializes ticket fetches so concurrent senders do not each call the ticket service.
    /// </summary>
    private readonly SemaphoreSlim _ticketLock = new(1, 1);

    /// <summary>
    /// Raised on the listener task with the message's type string and a cloned copy of the message.
    /// </summary>
    public event Action<string, JsonElement>? MessageReceived;
    public string DeviceId => _deviceId;
    public string RoomCode => _roomCode;
    /// <summary>Current Firebase ID token.</summary>
    public string? CurrentIdToken => _idToken;

    /// <summary>
    /// For example, uid "u1" and room "R7" give users/u1/pcs/R7.
    /// </summary>
    private string UserPcPath => $"users/{_uid}/pcs/{_roomCode}";
    /// <summary>
    /// In room mode each device reads its own to_mobile/{deviceId} node under the room. In
    /// connection mode it reads to_viewer/{deviceId} under the connection.
    /// </summary>
    private string InboundBasePath =>
        _connMode ? $"connections/{_connectionId}/to_viewer/{_deviceId}"
                  : $"{UserPcPath}/to_mobile/{_deviceId}";
    /// <summary>
    /// In room mode every device posts into one shared to_pc list, which is why SendToPcAsync adds
    /// deviceId to each payload. Because the request is a POST, Firebase appends each message under
    /// a generated child key.
    /// </summary>
    private string OutboundUrl =>
        _connMode ? $"{DatabaseUrl}/connections/{_connectionId}/to_pc/{_deviceId}.json?auth={_idToken}"
                  : $"{DatabaseUrl}/{UserPcPath}/to_pc.json?auth={_idToken}";

    /// <summary>Connection-mode instance: read/write under connections/{id}, auth as the viewer.</summary>
    public static FirebaseSignaling ForConnection(string connectionId, string viewerUid, string idToken, string refreshToken, string? ticket = null)
        => new(viewerUid, refreshToken, "", viewerUid)
        {
            _connMode = true,
            _connectionId = connectionId,
            _idToken = idToken,
            _idTokenExpiry = DateTime.UtcNow.AddMinutes(50),
            _ticket = ticket,
            _ticketExp = DateTimeOffset.UtcNow.AddHours(12),
        };

    /// <summary>
    /// Returns false before StartAsync has run, since _cts is still null, and after DisposeAsync
    /// has cancelled it.
    /// </summary>
    public bool Matches(string uid, string roomCode, string deviceId)
        => _uid == uid && _roomCode == roomCode && _deviceId == deviceId
           && _cts is { IsCancellationRequested: false };

    /// <summary>True for ANY connection to the same PC + viewer identity, even a disposing one.</summary>
    public bool Targets(string uid, string roomCode, string deviceId)
        => _uid == uid && _roomCode == roomCode && _deviceId == deviceId;

    /// <summary>
    /// Only builds the HTTP clients. No network traffic happens until StartAsync or another async
    /// call.
    /// </summary>
    public FirebaseSignaling(string uid, string refreshToken, string roomCode, string deviceId)
    {
        _uid = uid;
        _refreshToken = refreshToken;
        _roomCode = roomCode;
        _deviceId = deviceId;
        // HTTP/2 keep-alive pings go out every 15 s. A ping unanswered for 5 s fails the
        // connection, which the listen loop then reconnects.
        _sseHttp = new HttpClient(new SocketsHttpHandler
        {
            PooledConnectionLifetime = Timeout.InfiniteTimeSpan,
            KeepAlivePingPolicy = HttpKeepAlivePingPolicy.Always,
            KeepAlivePingDelay = TimeSpan.FromSeconds(15),
            KeepAlivePingTimeout = TimeSpan.FromSeconds(5),
        });
        // The stream stays open indefinitely, so staleness is detected instead by the 120 s bound
        // on each line read in SseListenLoopAsync.
        _sseHttp.Timeout = Timeout.InfiniteTimeSpan;
    }

    public async Task StartAsync()
    {
        // Awaited first so that a failed token refresh throws to the caller before the listener
        // starts.
        await EnsureTokenValidAsync();
        if (!_connMode)
        {
            // Fire-and-forget warm-up of the ticket. GetSessionTicketAsync catches its own
            // failures, so nothing escapes this discarded task.
            _ = GetSessionTicketAsync();   // server-backed authorization for /messages writes
        }
        if (_connMode)
        {
            // Connect-by-ID inbox is cleared on every connect so stale
            // offer/ice messages are not replayed.
            try
            {
                // Deleting the whole inbound node before listening keeps the stream's initial
                // snapshot from delivering old messages. A failure is only logged, and start-up
                // continues.
                using var resp = await _http.DeleteAsync($"{DatabaseUrl}/{InboundBasePath}.json?auth={_idToken}");
                FileLog.Info($"[FB] Cleared stale connect-by-ID inbox ({(int)resp.StatusCode})");
            }
            catch (Exception ex) { FileLog.Info("[FB] Couldn't clear the connect-by-ID inbox: " + ex.Message); }
        }

        _cts = new CancellationTokenSource();
        // StartAsync returns once the loop is scheduled, not once the stream is connected.
        _listenTask = Task.Run(() => SseListenLoopAsync(_cts.Token));
    }

    /// <summary>
    /// Sends a message to the phone.
    /// Returns true if the message landed in the database.
    /// </summary>
    public async Task<bool> SendToPcAsync(object message)
    {
        await EnsureTokenValidAsync();

        // Merge in deviceId
        var json = JsonSerializer.Serialize(message);
        // Serializing and re-parsing lets any object, including anonymous types, be flattened into
        // a dictionary that can be extended. The root must serialize to a JSON object, or
        // EnumerateObject throws.
        using var doc = JsonDocument.Parse(json);
        var dict = new Dictionary<string, object?>();
        foreach (var prop in doc.RootElement.EnumerateObject())
        {
            // Whole numbers are kept as long and other numbers as double. Nested objects and
            // arrays come back from Deserialize<object> as JsonElement values and are
            // re-serialized unchanged.
            dict[prop.Name] = prop.Value.ValueKind switch
            {
                JsonValueKind.String => prop.Value.GetString(),
                JsonValueKind.Number => prop.Value.TryGetInt64(out var l) ? l : prop.Value.GetDouble(),
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Null => null,
                _ => JsonSerializer.Deserialize<object>(prop.Value.GetRawText()),
            };
        }
        // This overwrites any deviceId property the caller's message already had.
        dict["deviceId"] = _deviceId;
        // Firebase replaces this object with its own server time when it stores the message.
        dict["ts"] = new Dictionary<string, string> { [".sv"] = "timestamp" };

        // Session ticket. If the write is rejected with it, one retry without it
        // keeps the previous behaviour working.
        string? ticket = _connMode
            ? (_ticketsRejected ? null : _ticket)
            : (_ticketsRejected ? null : await GetSessionTicketAsync());
        // In room mode the ticket may come from a fetch just made. In connection mode it is the
        // one handed to ForConnection, if any.
        if (ticket is not null) dict["ticket"] = ticket;
        var url = OutboundUrl;
        var payload = JsonSerializer.Serialize(dict);
        var resp = await _http.PostAsync(url,
            new StringContent(payload, Encoding.UTF8, "application/json"));
        // A failure of any status while a ticket is attached disables tickets for this instance.
        // The message is then retried exactly once without the ticket.
        if (!resp.IsSuccessStatusCode && dict.ContainsKey("ticket"))
        {
            FileLog.Info($"[FB] SendToPc with ticket HTTP {(int)resp.StatusCode} — retrying without (rules not updated yet?)");
            _ticketsRejected = true;
            dict.Remove("ticket");
            resp.Dispose();
            resp = await _http.PostAsync(url,
                new StringContent(JsonSerializer.Serialize(dict), Encoding.UTF8, "application/json"));
        }
        // An error status returns false after logging the body. Exceptions from the token refresh
        // or from PostAsync are not caught here and reach the caller.
        if (!resp.IsSuccessStatusCode)
        {
            var err = await resp.Content.ReadAsStringAsync();
            FileLog.Info($"[FB] SendToPc HTTP {resp.StatusCode}: {err}");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Reads the PC's app version and the minimum accepted by account config.
    /// Returns nulls in connection mode or when reading fails.
    /// </summary>
    public async Task<(string? Host, string? Minimum)> ReadHostVersionInfoAsync()
    {
        // Connection-mode instances have an empty room code, so there is no PC path to read.
        if (_connMode) return (null, null);
        try
        {
            await EnsureTokenValidAsync();
            // Firebase answers a missing node with the literal null. Any other value must be a
            // JSON string; a number or object makes Deserialize throw, which ends in the catch and
            // returns (null, null).
            string? Read(string json)
                => string.IsNullOrWhiteSpace(json) || json.Trim() == "null"
                    ? null
                    : JsonSerializer.Deserialize<string>(json);
            string? host = Read(await _http.GetStringAsync($"{DatabaseUrl}/{UserPcPath}/app_version.json?auth={_idToken}"));
            string? min = Read(await _http.GetStringAsync($"{DatabaseUrl}/appConfig/accountMinHostVersion.json?auth={_idToken}"));
            return (host, min);
        }
        catch (Exception ex)
        {
            FileLog.Info("[FB] host version read failed: " + ex.Message);
            return (null, null);
        }
    }

    /// <summary>
    /// Never throws. It returns a usable ticket, the previous ticket, or null, and the checks run
    /// cheapest first so the common case takes no lock.
    /// </summary>
    private async Task<string?> GetSessionTicketAsync()
    {
        if (_ticketsRejected || string.IsNullOrEmpty(_roomCode)) return null;
        // A ticket is reused while more than 2 minutes remain before it expires. For example, one
        // expiring at 12:00:00 is reused until 11:58:00 and refreshed after that.
        if (_ticket is not null && DateTimeOffset.UtcNow < _ticketExp.AddMinutes(-2)) return _ticket;
        if (DateTime.UtcNow < _ticketRetryAfter) return _ticket;
        await _ticketLock.WaitAsync();
        try
        {
            // Checked again under the lock because another caller may have fetched a ticket while
            // this one waited.
            if (_ticket is not null && DateTimeOffset.UtcNow < _ticketExp.AddMinutes(-2)) return _ticket;
            // Disk cache: only ask the ticket service when no saved ticket is available.
            if (FirebaseTokenCache.TryGetTicket(_uid, _roomCode, _deviceId) is var cached && cached is not null)
            {
                (_ticket, _ticketExp) = cached.Value;
                FileLog.Info($"[FB] session ticket from disk cache (expires {_ticketExp:HH:mm:ss}Z)");
                return _ticket;
            }
            // The request carries a lowercase hex HMAC-SHA256 of the uid (64 characters), keyed
            // with FirebaseSecrets.ViewerHmacKey.
            var hmac = Convert.ToHexString(System.Security.Cryptography.HMACSHA256.HashData(
                           Encoding.UTF8.GetBytes(FirebaseSecrets.ViewerHmacKey), Encoding.UTF8.GetBytes(_uid))).ToLowerInvariant();
            // A second request races the first if it is slow, so a slow service start
            // doesn't hold up the ticket.
            using var resp = await PostTicketHedgedAsync(
                JsonSerializer.Serialize(new { idToken = _idToken, roomCode = _roomCode, deviceId = _deviceId, hmac }));
            var ticketBody = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
            {
                FileLog.Info($"[FB] session ticket HTTP {(int)resp.StatusCode}: {ticketBody}");
                // Keeps the old ticket and waits 5 minutes before asking again, so every send in
                // the meantime skips the service.
                _ticketRetryAfter = DateTime.UtcNow.AddMinutes(5); // re-ask; don't break already-open peers

                return _ticket;
            }
            using var doc = JsonDocument.Parse(ticketBody);
            // exp is in Unix seconds. A missing ticket or exp property throws, and the catch below
            // then applies the same 5-minute backoff.
            _ticket = doc.RootElement.GetProperty("ticket").GetString();
            _ticketExp = DateTimeOffset.FromUnixTimeSeconds(doc.RootElement.GetProperty("exp").GetInt64());
            FileLog.Info($"[FB] session ticket OK (expires {_ticketExp:HH:mm:ss}Z)");
            // Only a successfully fetched ticket is written to the disk cache.
            if (_ticket is not null) FirebaseTokenCache.PutTicket(_uid, _roomCode, _deviceId, _ticket, _ticketExp);
            return _ticket;
        }
        catch (Exception ex)
        {
            FileLog.Info("[FB] session ticket failed: " + ex.Message);
            _ticketRetryAfter = DateTime.UtcNow.AddMinutes(5);
            return _ticket;
        }
        finally { _ticketLock.Release(); }
    }

    /// <summary>
    /// Posts the ticket request; if it hasn't answered within 2.5 s, a second request
    /// races it. A successful first answer wins and the other response is disposed once
    /// it completes; an error answer falls back to awaiting the other request.
    /// </summary>
    private static async Task<HttpResponseMessage> PostTicketHedgedAsync(string body)
    {
        // Each call builds its own request content, so the two racing requests do not share a body
        // object.
        Task<HttpResponseMessage> Post() => TicketHttp.PostAsync(TicketUrl,
            new StringContent(body, Encoding.UTF8, "application/json"));

        var first = Post();
        // If the first request finishes within 2500 ms, whether it succeeds, fails or throws, its
        // outcome is returned as is.
        if (await Task.WhenAny(first, Task.Delay(2500)) == first) return await first;   // fast path: no wasted race

        FileLog.Info("[FB] session ticket slow (>2.5s) — racing a second request");
        var second = Post();
        // For example, if the first request is sent at 0 s, the second at 2.5 s, and the first
        // answers 500 at 3 s, the first is the winner here.
        var winner = await Task.WhenAny(first, second);
        var loser = ReferenceEquals(winner, first) ? second : first;

        // A winner only counts if it completed without an exception and with a success status.
        if (winner.IsCompletedSuccessfully && winner.Result.IsSuccessStatusCode)
        {
            // The loser's response is disposed whenever it arrives. A faulted loser is ignored.
            _ = loser.ContinueWith(t => { if (t.IsCompletedSuccessfully) t.Result.Dispose(); },
                                   TaskScheduler.Default);
            return winner.Result;
        }
        // In the example above, the 500 response is disposed and the second request is awaited.
        // Its response or exception, good or bad, goes back to the caller.
        if (winner.IsCompletedSuccessfully) winner.Result.Dispose();
        return await loser;
    }

    // ---------- SSE listener (like browser EventSource) ----------
    private async Task SseListenLoopAsync(CancellationToken ct)
    {
        // Each pass of the outer loop is one stream connection. Only cancellation ends the loop.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Firebase opens a stream with a put of the full current node, so keys still
                // present must be dispatchable again on every new connection.
                _processedKeys.Clear();
                // The URL is built after the token check so each reconnect carries the current ID
                // token.
                await EnsureTokenValidAsync();
                var url = $"{DatabaseUrl}/{InboundBasePath}.json?auth={_idToken}";

                var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Accept.Add(
                    new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("text/event-stream"));

                // ResponseHeadersRead makes SendAsync return as soon as headers arrive, leaving
                // the body to be read line by line as events come in.
                using var response = await _sseHttp.SendAsync(request,
                    HttpCompletionOption.ResponseHeadersRead, ct);
                // An error status throws into the general catch, which waits 3 s before
                // reconnecting.
                response.EnsureSuccessStatusCode();

                FileLog.Info("[FB] SSE listening on " + InboundBasePath);

                using var stream = await response.Content.ReadAsStreamAsync(ct);
                using var reader = new StreamReader(stream);

                string? eventType = null;
                var dataBuilder = new StringBuilder();

                while (!ct.IsCancellationRequested)
                {
                    // Bound the wait so a half-dead connection surfaces and reconnects
                    // instead of blocking the listener forever.
                    var line = await reader.ReadLineAsync(ct)
                        .AsTask().WaitAsync(TimeSpan.FromSeconds(120), ct);
                    // When the server closes the stream, the outer loop reconnects at once without
                    // a delay.
                    if (line is null) break; // stream ended

                    // Only fields written with a space after the colon are recognised. Other
                    // lines, such as comments, are ignored.
                    if (line.StartsWith("event: "))
                    {
                        eventType = line[7..];
                    }
                    else if (line.StartsWith("data: "))
                    {
                        // Multiple data lines of one event are joined without a separator.
                        dataBuilder.Append(line[6..]);
                    }
                    else if (line.Length == 0 && eventType is not null)
                    {
                        // Blank line = end of event
                        var data = dataBuilder.ToString();

                        // Only put and patch events with non-null data are processed. Other event
                        // types, such as keep-alive, just reset the buffers. A failure inside one
                        // event is logged and does not drop the connection.
                        if (eventType is "put" or "patch" && data != "null")
                        {
                            try { await ProcessSseEventAsync(data); }
                            catch (Exception ex) { FileLog.Info("[FB] SSE process error: " + ex.Message); }
                        }
                        else if (eventType is "auth_revoked" or "cancel")
                        {
                            FileLog.Info("[FB] SSE " + eventType + " — refreshing token");
                            // If this refresh throws, the general catch logs it and retries after
                            // 3 s.
                            await RefreshTokenAsync();
                            break; // reconnect with new token
                        }

                        eventType = null;
                        dataBuilder.Clear();
                    }
                }
            }
            catch (TimeoutException)
            {
                FileLog.Info("[FB] SSE stream stale — reconnecting");
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                FileLog.Info("[FB] SSE error: " + ex.Message);
                // Reconnect after a delay
                try { await Task.Delay(3000, ct); }
                catch { break; }
            }
        }
    }

    /// <summary>
    /// Each payload has the form {"path": ..., "data": ...}. Null data, which Firebase sends when
    /// children are deleted, including by DeleteMessageAsync, is ignored.
    /// </summary>
    private async Task ProcessSseEventAsync(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var eventPath = doc.RootElement.GetProperty("path").GetString() ?? "/";
        var data = doc.RootElement.GetProperty("data");

        if (data.ValueKind is JsonValueKind.Null)
        {
            return;
        }

        // For example, {"path":"/","data":{"-A":{...},"-B":{...}}} dispatches keys -A and -B. A
        // non-object snapshot at the root is ignored.
        if (eventPath == "/")
        {
            // Full dump — iterate children
            if (data.ValueKind == JsonValueKind.Object)
            {
                foreach (var prop in data.EnumerateObject())
                {
                    await DispatchMessageAsync(prop.Name, prop.Value);
                }
            }
        }
        else
        {
            // Single child path like "/key"
            var key = eventPath.TrimStart('/');
            // Deeper paths such as "/-A/type", which change a field inside an existing message,
            // are not dispatched.
            if (!string.IsNullOrEmpty(key) && !key.Contains('/'))
            {
                await DispatchMessageAsync(key, data);
            }
        }
    }

    /// <summary>
    /// Runs synchronously and always returns a completed task.
    /// </summary>
    private Task DispatchMessageAsync(string key, JsonElement msg)
    {
        if (!_processedKeys.Add(key)) return Task.CompletedTask;
        // After the clear, keys seen earlier on this connection are no longer recognized as
        // duplicates.
        if (_processedKeys.Count > 500) _processedKeys.Clear();

        // A type that is present but not a JSON string makes GetString throw. The exception
        // reaches the caller, and the message is neither raised nor deleted.
        var type = msg.TryGetProperty("type", out var t) ? t.GetString() : null;
        if (type is null)
        {
            // Discard undecodable messages instead of leaving them in the database.
            _ = DeleteMessageAsync(key);
            return Task.CompletedTask;
        }

        // Clone is needed because the JsonDocument is disposed when ProcessSseEventAsync returns.
        // Handler exceptions are logged so that the delete below still runs.
        try { MessageReceived?.Invoke(type, msg.Clone()); }
        catch (Exception ex) { FileLog.Info("[FB] handler error: " + ex.Message); }

        // Delete from DB after processing.
        _ = DeleteMessageAsync(key);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Every error is swallowed. If a delete fails, the message stays in the database and can be
    /// delivered again after a reconnect.
    /// </summary>
    private async Task DeleteMessageAsync(string key)
    {
        try
        {
            await EnsureTokenValidAsync();
            var url = $"{DatabaseUrl}/{InboundBasePath}/{key}.json?auth={_idToken}";
            await _http.DeleteAsync(url);
        }
        catch { }
    }

    // ---------- Token management ----------
    private async Task EnsureTokenValidAsync()
    {
        // _idTokenExpiry is set 5 minutes early by RefreshTokenAsync, so a token close to real
        // expiry is replaced before use.
        if (string.IsNullOrEmpty(_idToken) || DateTime.UtcNow >= _idTokenExpiry)
            await RefreshTokenAsync();
    }

    // Started early at process start and awaited at the first real refresh, so the
    // token round-trip overlaps other start-up work. The prefetch records which
    // refresh token it used and is only consumed while that token is still current.
    private static Task<string>? s_prefetchedTokenJson = null;
    private static string? s_prefetchRefreshToken = null;
    /// <summary>
    /// Process-wide. Only the first call with a non-empty token starts a prefetch, and the call
    /// returns without waiting for it.
    /// </summary>
    public static void PrefetchIdToken(string refreshToken)
    {
        if (string.IsNullOrEmpty(refreshToken) || s_prefetchedTokenJson is not null) return;
        s_prefetchRefreshToken = refreshToken;
        s_prefetchedTokenJson = Task.Run(async () =>
        {
            // A token response cached on disk for this refresh token is used in place of a network
            // call.
            var cached = FirebaseTokenCache.TryGetTokenJson(refreshToken);
            if (cached is not null)
            {
                FileLog.Info("[FB] ID token from disk cache (previous launch)");
                return cached;
            }
            using var resp = await PrefetchHttp.PostAsync(FirebaseSecrets.SecureTokenUrl,
                new StringContent("grant_type=refresh_token&refresh_token=" + refreshToken,
                    Encoding.UTF8, "application/x-www-form-urlencoded"));
            var json = await resp.Content.ReadAsStringAsync();
            // The exception is stored in the task and surfaces when RefreshTokenAsync awaits it,
            // which then falls back to a direct refresh.
            if (!resp.IsSuccessStatusCode)
                throw new InvalidOperationException($"Firebase token refresh failed: HTTP {resp.StatusCode} {json}");
            FirebaseTokenCache.PutTokenJson(refreshToken, json);
            return json;
        });
    }

    private async Task RefreshTokenAsync()
    {
        string? json = null;
        // Consume the prefetch only if it used the token we still hold:
        // the token grant rotates the refresh token.
        var pre = s_prefetchedTokenJson;
        // The prefetch is cleared before it is awaited, so only one instance consumes it. If the
        // refresh tokens differ, it is left in place.
        if (pre is not null && s_prefetchRefreshToken == _refreshToken)
        {
            s_prefetchedTokenJson = null;
            try { json = await pre; FileLog.Info("[FB] ID token from start-up prefetch"); }
            catch (Exception ex) { FileLog.Info("[FB] start-up token prefetch failed (" + ex.Message + ") — refreshing now"); }
        }
        if (json is null)
        {
            var form = new StringContent(
                "grant_type=refresh_token&refresh_token=" + _refreshToken,
                Encoding.UTF8, "application/x-www-form-urlencoded");

            var response = await _http.PostAsync(FirebaseSecrets.SecureTokenUrl, form);
            if (!response.IsSuccessStatusCode)
            {
                var err = await response.Content.ReadAsStringAsync();
                throw new InvalidOperationException($"Firebase token refresh failed: HTTP {response.StatusCode} {err}");
            }
            json = await response.Content.ReadAsStringAsync();
            // The response is cached under the refresh token that was sent, which may differ from
            // the rotated one parsed below.
            FirebaseTokenCache.PutTokenJson(_refreshToken, json);
        }
        using var doc = JsonDocument.Parse(json);

        _idToken = doc.RootElement.GetProperty("id_token").GetString()!;
        _refreshToken = doc.RootElement.GetProperty("refresh_token").GetString() ?? _refreshToken;
        _uid = doc.RootElement.GetProperty("user_id").GetString() ?? _uid;
        // expires_in arrives as a JSON string, hence int.Parse. For example, "3600" gives an
        // effective lifetime of 3300 s, which is 55 minutes.
        var expiresIn = int.Parse(doc.RootElement.GetProperty("expires_in").GetString()!);
        _idTokenExpiry = DateTime.UtcNow.AddSeconds(expiresIn - 300);
        // Publishes the new token to process-wide state, tagged with this instance as its owner.
        FirebaseAuthState.SetIdToken(_uid, _idToken, this);
        FileLog.Info("[FB] ID token refreshed");
    }

    public async ValueTask DisposeAsync()
    {
        _cts?.Cancel();
        if (_listenTask is not null)
        {
            // The listener gets up to 2 s to exit. A timeout or a listener fault is ignored.
            try { await _listenTask.WaitAsync(TimeSpan.FromSeconds(2)); }
            catch { }
        }
        _cts?.Dispose();
        // Shared auth state is cleared only while it is this instance's, so an old connection that
        // finishes disposing after its replacement has started leaves the new token in place.
        FirebaseAuthState.Clear(this);
        // The clients are disposed last, after the listener has stopped or the wait has run out.
        _http.Dispose();
        _sseHttp.Dispose();
    }

    // HTTP client for the start-up token prefetch.
    private static readonly HttpClient PrefetchHttp = new() { Timeout = TimeSpan.FromSeconds(15) };
}
}
