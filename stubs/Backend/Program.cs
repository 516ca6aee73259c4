// Stand-in, in memory, for the outside servers QuickSupport talks to and that can't be reached here:
// Firebase Auth (identitytoolkit, securetoken), Google's OAuth authorization page and token endpoint,
// the functions backend (supportTeamGet, supportCreate, supportStatus, supportEnd, requestConnection,
// reportUsage, issueSessionTicket) and the Firebase Realtime Database (REST and server-sent events).
// Start: dotnet run --project stubs/Backend -- --urls http://127.0.0.1:PORT ; every route hangs off
// that one base URL (BASE). ObmeTix: EVSARIX_AUTH_BASE=BASE, EVSARIX_SUPPORT_FN_BASE=BASE. The viewer:
// EVSARIX_AUTH_BASE=BASE, EVSARIX_DATABASE_URL=BASE/rtdb, EVSARIX_REQUEST_CONNECTION_URL=BASE/requestConnection,
// EVSARIX_SECURETOKEN_URL=BASE/securetoken/v1/token, EVSARIX_SESSION_TICKET_URL=BASE/issueSessionTicket.
//   POST BASE/identitytoolkit/v1/accounts:signUp | signInWithPassword | signInWithIdp |
//        signInWithCustomToken | sendOobCode | lookup          (errors as {"error":{"message":"CODE"}})
//   POST BASE/securetoken/v1/token                 grant_type=refresh_token → id_token, refresh_token, user_id
//   GET  BASE/google/auth?redirect_uri=…&state=…   authorization page (an email form) → 302 to the
//        loopback redirect_uri with code and state; ?email=… skips the form, as a submitted form does
//   POST BASE/google/token                         grant_type=authorization_code (PKCE checked) → id_token
//   GET  BASE/verify?oobCode=…, GET|POST BASE/reset?oobCode=…   the links that would be mailed: they are
//        written to the console, to the log (EVSARIX_BACKEND_LOG, default $TMPDIR/evsarix-backend.log)
//        and to the outbox below
//   POST BASE/supportTeamGet | supportCreate | supportStatus | supportEnd   {idToken, code?}
//   POST BASE/requestConnection | reportUsage | issueSessionTicket           (the viewer's functions)
//   GET|POST|DELETE BASE/rtdb/{path}.json?auth=ID_TOKEN   the Realtime Database; a GET with
//        Accept: text/event-stream streams put events; {".sv":"timestamp"} becomes the server time
//   GET  BASE/j/{link}?user=…&pc=…                 the customer opens the session link (a form without user)
// Control calls, for a test or a person trying the apps:
//   POST BASE/control/team {email, name?}          puts the account in a new team on a free trial (unpaid)
//   POST BASE/control/revoke {email}               revokes the account's refresh tokens
//   GET  BASE/control/outbox?email=…               the links "mailed" to that address [{kind, link}]
//   POST BASE/control/customer/open {code | link, user, pc}   the customer opens it → ready, new
//        connectionId + passcode (also written to rtdb connections/{id}/host)
//   POST BASE/control/customer/end {code, reason}  reason: user | limit | timeout | reported | suspended
//   POST BASE/control/customer/rate {code, rating 1–5, comment}
// Test-only calls, mapped only when EVSARIX_BACKEND_TEST_CALLS=1, which only the test fixtures
// (tests/*/StandIn.cs) set; otherwise they answer 404, so no plan or tier is made by hand:
//   POST BASE/test/plan {email, kind?, seats?, sessionMaxMin?, reason?, trialEndsAt?, sessionsLeft?}
//        sets the team's plan (kind other than "trial" = paid; a reason makes it inactive)
//   POST BASE/test/cbi {connectionId, cbi?:{tier, enforce, remainingMs, locked, unattendedRemainingMs},
//        commercial?:true}                         another connect-by-ID tier, or a commercial-use refusal
//   POST BASE/test/expire {code}                   the session's link expires now
// EVSARIX_VIEWER_HMAC_KEY is the viewer's key (hidSig, usage attestation, ticket hmac); the viewer
// must be given the same one.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Microsoft.AspNetCore.WebUtilities;

var builder = WebApplication.CreateBuilder(args);
// Quiet per-request logging, so the mailed links stand out; the start-up lines name the port.
builder.Logging.AddFilter((cat, level) => level >= LogLevel.Warning || cat == "Microsoft.Hosting.Lifetime");
var app = builder.Build();
var gate = new object();
var hmacKey = Environment.GetEnvironmentVariable("EVSARIX_VIEWER_HMAC_KEY") ?? "";
var logPath = Environment.GetEnvironmentVariable("EVSARIX_BACKEND_LOG") is { Length: > 0 } lp
    ? lp : Path.Combine(Path.GetTempPath(), "evsarix-backend.log");
var emailRx = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");
var users = new Dictionary<string, User>();
var idTokens = new Dictionary<string, (string Uid, long Exp)>();
var refresh = new Dictionary<string, string>();
var custom = new Dictionary<string, string>();
var oobs = new Dictionary<string, (string Kind, string Uid)>();
var outbox = new List<(string Email, string Kind, string Link)>();
var gCodes = new Dictionary<string, (string Email, string Redirect, string? Challenge, string? Method, string? Client, long Exp)>();
var gTokens = new Dictionary<string, (string Email, long Exp)>();
var sessions = new Dictionary<string, Session>();
var tickets = new Dictionary<string, (string Uid, string Room, long Exp)>();
var usage = new Dictionary<string, long>();           // viewerHostId → connect-by-ID ms reported
var viewerHost = new Dictionary<string, string>();    // viewerUid → viewerHostId
JsonNode? db = null;
var listeners = new List<(string[] Path, Channel<string> Ch)>();
long lastPush = 0; int pushSeq = 0;
const long FreeMs = 3_600_000, FreeUnattendedMs = 900_000;   // the free connect-by-ID tier

// ---------------------------------------------------------------- Firebase Auth
app.MapPost("/identitytoolkit/v1/{op}", async (string op, HttpRequest rq) =>
{
    var b = await Body(rq);
    var bas = Base(rq);
    lock (gate) return op switch
    {
        "accounts:signUp" => SignUp(b),
        "accounts:signInWithPassword" => SignIn(b),
        "accounts:signInWithIdp" => SignInIdp(b),
        "accounts:signInWithCustomToken" => custom.TryGetValue(Str(b, "token") ?? "", out var cu)
            ? Results.Json(Tokens(users.TryGetValue(cu, out var vu) ? vu : users[cu] = new() { Uid = cu }))
            : FbErr("INVALID_CUSTOM_TOKEN"),
        "accounts:sendOobCode" => SendOob(b, bas),
        "accounts:lookup" => IdUser(Str(b, "idToken")) is { } u ? Results.Json(new JsonObject
        {
            ["users"] = new JsonArray(new JsonObject
            {
                ["localId"] = u.Uid, ["email"] = u.Email, ["emailVerified"] = u.Verified,
                ["providerUserInfo"] = new JsonArray(u.Providers.Select(p => (JsonNode)new JsonObject
                    { ["providerId"] = p, ["email"] = u.Email, ["federatedId"] = p == "google.com" ? GoogleSub(u.Email!) : u.Email }).ToArray())
            })
        }) : FbErr("INVALID_ID_TOKEN"),
        _ => FbErr("NOT_FOUND", 404)
    };
});

app.MapPost("/securetoken/v1/token", async (HttpRequest rq) =>
{
    var f = rq.HasFormContentType ? await rq.ReadFormAsync() : null;
    string? grant = f?["grant_type"], rt = f?["refresh_token"];
    lock (gate)
    {
        if (grant != "refresh_token") return FbErr("INVALID_GRANT_TYPE");
        if (string.IsNullOrEmpty(rt)) return FbErr("MISSING_REFRESH_TOKEN");
        if (!refresh.TryGetValue(rt, out var uid)) return FbErr("INVALID_REFRESH_TOKEN");
        var id = MintId(users[uid]);
        return Results.Json(new { expires_in = "3600", refresh_token = rt, id_token = id, user_id = uid });
    }
});

// The mailed links.
app.MapGet("/verify", (string? oobCode) =>
{
    lock (gate)
    {
        if (oobCode is null || !oobs.TryGetValue(oobCode, out var o) || o.Kind != "VERIFY_EMAIL") return Page("This link is invalid or was already used.", 400);
        oobs.Remove(oobCode);
        users[o.Uid].Verified = true;
        return Page("Your email address is verified. You can go back to the app.");
    }
});
app.MapGet("/reset", (string? oobCode) => Page($"<form method=post>New password: <input type=password name=newPassword><input type=hidden name=oobCode value=\"{Enc(oobCode)}\"> <button>Save</button></form>"));
app.MapPost("/reset", async (HttpRequest rq) =>
{
    var f = await rq.ReadFormAsync();
    string code = f["oobCode"].ToString(), pw = f["newPassword"].ToString();
    lock (gate)
    {
        if (!oobs.TryGetValue(code, out var o) || o.Kind != "PASSWORD_RESET") return Page("This link is invalid or was already used.", 400);
        if (pw.Length < 6) return Page("Choose a password with at least 6 characters.", 400);
        oobs.Remove(code);
        var u = users[o.Uid];
        u.PwHash = Hash(u.Uid, pw);
        if (!u.Providers.Contains("password")) u.Providers.Add("password");
        Revoke(u.Uid);   // as Firebase does: a password change ends the other sign-ins
        return Page("Your password is changed. Sign in with the new one.");
    }
});

// ---------------------------------------------------------------- Google OAuth
app.MapGet("/google/auth", (HttpRequest rq) =>
{
    var q = rq.Query;
    string? email = q["email"], redirect = q["redirect_uri"], state = q["state"];
    // Desktop clients may only be sent back to a loopback address.
    if (!Uri.TryCreate(redirect, UriKind.Absolute, out var ru) || !ru.IsLoopback) return Page("redirect_uri must be a loopback address.", 400);
    if (string.IsNullOrEmpty(email) || !emailRx.IsMatch(email))
        return Page("<h3>Sign in with Google (stand-in)</h3><form method=get>" +
                    string.Concat(q.Where(p => p.Key != "email").Select(p => $"<input type=hidden name=\"{Enc(p.Key)}\" value=\"{Enc(p.Value)}\">")) +
                    "Email: <input type=email name=email autofocus> <button>Continue</button></form>");
    var code = Rand(16);
    // client_id, scope and response_type are stored or ignored here and never checked, whereas
    // Google rejects an unregistered client_id.
    lock (gate) gCodes[code] = (email.Trim().ToLowerInvariant(), redirect!, q["code_challenge"], q["code_challenge_method"], q["client_id"], Now() + 600_000);
    return Results.Redirect(redirect + (redirect!.Contains('?') ? "&" : "?") + "code=" + code + (state is null ? "" : "&state=" + Uri.EscapeDataString(state)));
});

app.MapPost("/google/token", async (HttpRequest rq) =>
{
    var f = await rq.ReadFormAsync();
    string code = f["code"].ToString(), verifier = f["code_verifier"].ToString();
    lock (gate)
    {
        if (f["grant_type"] != "authorization_code") return Results.Json(new { error = "unsupported_grant_type" }, statusCode: 400);
        // A code is good once, for ten minutes, for the redirect_uri it was issued to.
        if (!gCodes.Remove(code, out var c) || c.Exp < Now() || c.Redirect != f["redirect_uri"])
            return Results.Json(new { error = "invalid_grant", error_description = "Bad Request" }, statusCode: 400);
        if (!string.IsNullOrEmpty(c.Challenge) &&
            (c.Method == "S256" ? B64(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))) : verifier) != c.Challenge)
            return Results.Json(new { error = "invalid_grant", error_description = "Invalid code verifier." }, statusCode: 400);
        var exp = Now() / 1000 + 3600;
        var id = Jwt(new JsonObject { ["iss"] = "https://accounts.google.com", ["aud"] = c.Client, ["sub"] = GoogleSub(c.Email), ["email"] = c.Email, ["email_verified"] = true, ["exp"] = exp });
        gTokens[id] = (c.Email, exp * 1000);
        // Only id_token is returned, unlike Google's token endpoint, which also returns
        // access_token, expires_in and token_type.
        return Results.Json(new { id_token = id });
    }
});

// ---------------------------------------------------------------- functions
app.MapPost("/{fn}", async (string fn, HttpRequest rq) =>
{
    var b = await Body(rq);
    var bas = Base(rq);
    lock (gate)
    {
        if (fn is "requestConnection") return RequestConnection(b, rq.Host.Host);
        var u = IdUser(Str(b, "idToken"));
        if (fn is not ("supportTeamGet" or "supportCreate" or "supportStatus" or "supportEnd" or "reportUsage" or "issueSessionTicket")) return Results.NotFound();
        if (u is null) return FnErr(401, "Your sign-in expired. Sign in again.");
        Session? s = null;
        if (fn is "supportStatus" or "supportEnd" && (!sessions.TryGetValue(Str(b, "code") ?? "", out s) || s.Owner != u.Uid))
            return FnErr(404, "No such session.");
        switch (fn)
        {
            case "supportTeamGet":
                return Results.Json(new JsonObject { ["team"] = u.Team is { } tm ? new JsonObject { ["name"] = tm.Name, ["plan"] = Plan(tm) } : null });
            case "supportCreate":
                if (u.Team is not { } t) return FnErr(403, "You're not in a Quick Support team yet. Ask your admin to add you in the console.");
                if (Plan(t)["reason"] is { } why) return FnErr(403, why.ToString());
                if (t.Kind == "trial") t.SessionsUsed++;   // each trial session counts when its link is made
                string code;
                do code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6"); while (sessions.ContainsKey(code));
                var ns = sessions[code] = new() { Code = code, Link = Rand(10), Owner = u.Uid, Team = t, ExpiresAt = Now() + 600_000 };
                return Results.Json(new { code, link = bas + "/j/" + ns.Link, expiresAt = ns.ExpiresAt });
            case "supportStatus":
                Age(s!);
                var st = new JsonObject { ["state"] = s!.State, ["userName"] = s.User, ["hostname"] = s.Pc, ["reason"] = s.Reason };
                if (s.State == "ready") { st["connectionId"] = s.ConnId; st["passcode"] = s.Passcode; }
                if (s.Rating is { } r) st["feedback"] = new JsonObject { ["rating"] = r, ["comment"] = s.Comment };
                return Results.Json(st);
            case "supportEnd":
                Age(s!);
                if (s!.State is "waiting" or "ready") { s.State = "ended"; s.Reason = "tech"; }
                return Results.Json(new { state = s.State });
            case "reportUsage":
                if (!Same(Str(b, "attestation"), Hmac(u.Uid))) return FnErr(403, "This app couldn't be verified.");
                var ms = b["durationMs"]?.GetValue<long>() ?? 0;
                if (viewerHost.TryGetValue(u.Uid, out var hid)) usage[hid] = usage.GetValueOrDefault(hid) + ms;
                Log($"[usage] {u.Uid} {b.ToJsonString()}");
                return Results.Json(new { ok = true });
            default: // issueSessionTicket
                if (!Same(Str(b, "hmac"), Hmac(u.Uid))) return FnErr(403, "This app couldn't be verified.");
                if (Str(b, "roomCode") is not { Length: > 0 } room || string.IsNullOrEmpty(Str(b, "deviceId"))) return FnErr(400, "roomCode and deviceId are needed.");
                var tk = Rand(24); var exp = Now() / 1000 + 3600;
                tickets[tk] = (u.Uid, room, exp);
                return Results.Json(new { ticket = tk, exp });
        }
    }
});

IResult RequestConnection(JsonObject b, string host)
{
    string? cid = Str(b, "connectionId"), pass = Str(b, "passcode"), hid = Str(b, "viewerHostId");
    if (string.IsNullOrEmpty(cid) || string.IsNullOrEmpty(pass) || string.IsNullOrEmpty(hid)) return FnErr(400, "connectionId, passcode and viewerHostId are needed.");
    if (!Same(Str(b, "hidSig"), Hmac(hid))) return FnErr(403, "This viewer couldn't be verified.");
    var s = sessions.Values.FirstOrDefault(x => x.ConnId == cid);
    if (s is null) return FnErr(404, "Unknown connection ID.");
    Age(s);
    if (s.State != "ready") return FnErr(410, "This connection has ended.");
    if (!Same(pass, s.Passcode!)) return FnErr(403, "Wrong passcode.");
    if (s.Commercial) return Results.Json(new { error = "Connect by ID is free for personal use only. Commercial use needs a plan.", reason = "cbiCommercial" }, statusCode: 403);
    if (Str(b, "accountIdToken") is { } acct && IdUser(acct) is null) return FnErr(401, "Your sign-in expired. Sign in again.");
    var vuid = "v" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(hid)))[..27];
    viewerHost[vuid] = hid;
    var token = Rand(24);
    // The random token given here works as a custom token, whereas Firebase expects a JWT signed
    // with a service account.
    custom[token] = vuid;
    var used = usage.GetValueOrDefault(hid);
    var cbi = s.Cbi?.DeepClone() ?? new JsonObject
    {
        ["tier"] = "free", ["enforce"] = true, ["remainingMs"] = Math.Max(0, FreeMs - used),
        ["locked"] = used >= FreeMs ? new JsonArray("attended") : new JsonArray(),
        ["unattendedRemainingMs"] = Math.Max(0, FreeUnattendedMs - used)
    };
    // TURN REST credentials (username "expiry:uid", HMAC-SHA1 password) for a relay on this machine.
    var turnUser = $"{Now() / 1000 + 86400}:{vuid}";
    var relay = new JsonObject { ["host"] = host, ["port"] = 3478, ["username"] = turnUser, ["credential"] = Convert.ToBase64String(HMACSHA1.HashData(Encoding.UTF8.GetBytes(hmacKey), Encoding.UTF8.GetBytes(turnUser))) };
    return Results.Json(new JsonObject { ["token"] = token, ["viewerUid"] = vuid, ["relay"] = relay, ["cbi"] = cbi });
}

// ---------------------------------------------------------------- the customer, and control calls
app.MapGet("/j/{link}", (string link, string? user, string? pc) =>
{
    lock (gate)
    {
        var s = sessions.Values.FirstOrDefault(x => x.Link == link);
        if (s is null) return Page("This link isn't valid.", 404);
        if (string.IsNullOrEmpty(user))
            return Page("<h3>Quick Support (stand-in for the customer's app)</h3><form method=get>Your name: <input name=user> PC name: <input name=pc> <button>Allow</button></form>");
        var err = Open(s, user, pc ?? "");
        return err is null ? Page($"Connected. Your technician can now see this PC (connection {s.ConnId}).") : Page(err, 410);
    }
});

app.MapGet("/control/outbox", (string? email) =>
{
    lock (gate) return Results.Json(outbox.Where(m => m.Email == email?.ToLowerInvariant()).Select(m => new { kind = m.Kind, link = m.Link }).ToList());
});

app.MapPost("/control/{**op}", async (string op, HttpRequest rq) =>
{
    var b = await Body(rq);
    lock (gate)
    {
        if (op is "team" or "revoke")
        {
            var u = ByEmail(Str(b, "email"));
            if (u is null) return FnErr(404, "No account with that email.");
            if (op == "revoke") { Revoke(u.Uid); return Results.Json(new { ok = true }); }
            if (u.Team is not null) return FnErr(409, "That account is already in a team.");
            u.Team = new() { Name = Str(b, "name") ?? "Team " + u.Email, TrialEndsAt = Now() + 14 * 86_400_000L };
            return Results.Json(new JsonObject { ["name"] = u.Team.Name, ["plan"] = Plan(u.Team) });
        }
        var link = Str(b, "link")?.TrimEnd('/').Split('/')[^1];
        var s = sessions.GetValueOrDefault(Str(b, "code") ?? "") ?? sessions.Values.FirstOrDefault(x => x.Link == link);
        if (s is null) return FnErr(404, "No such session.");
        Age(s);
        switch (op)
        {
            case "customer/open":
                return Open(s, Str(b, "user") ?? "", Str(b, "pc") ?? "") is { } err ? FnErr(410, err)
                    : Results.Json(new { connectionId = s.ConnId, passcode = s.Passcode });
            case "customer/end":
                var reason = Str(b, "reason") ?? "user";
                if (reason is not ("user" or "limit" or "timeout" or "reported" or "suspended")) return FnErr(400, "reason: user, limit, timeout, reported or suspended.");
                if (s.State is not ("waiting" or "ready")) return FnErr(409, "The session isn't open.");
                s.State = "ended"; s.Reason = reason;
                return Results.Json(new { state = s.State });
            case "customer/rate":
                var rating = b["rating"]?.GetValue<int>() ?? 0;
                if (s.State != "ended") return FnErr(409, "Only an ended session can be rated.");
                if (rating is < 1 or > 5) return FnErr(400, "rating: 1 to 5.");
                s.Rating = rating; s.Comment = Str(b, "comment");
                return Results.Json(new { ok = true });
            default: return Results.NotFound();
        }
    }
});

if (Environment.GetEnvironmentVariable("EVSARIX_BACKEND_TEST_CALLS") == "1")
app.MapPost("/test/{op}", async (string op, HttpRequest rq) =>
{
    var b = await Body(rq);
    lock (gate)
    {
        if (op == "plan")
        {
            if (ByEmail(Str(b, "email"))?.Team is not { } t) return FnErr(404, "That account isn't in a team.");
            t.Kind = Str(b, "kind") ?? t.Kind;
            t.Reason = Str(b, "reason");
            if (b["seats"] is { } seats) t.Seats = seats.GetValue<int>();
            if (b["sessionMaxMin"] is { } mm) t.SessionMaxMin = mm.GetValue<int>();
            if (b["trialEndsAt"] is { } te) t.TrialEndsAt = te.GetValue<long>();
            if (b["sessionsLeft"] is { } sl) t.SessionsUsed = t.SessionsMax - sl.GetValue<int>();
            return Results.Json(Plan(t));
        }
        var s = op == "cbi" ? sessions.Values.FirstOrDefault(x => x.ConnId == Str(b, "connectionId")) : sessions.GetValueOrDefault(Str(b, "code") ?? "");
        if (s is null) return FnErr(404, "No such session.");
        if (op == "expire") s.ExpiresAt = Now();
        else if (op == "cbi") { s.Cbi = b["cbi"]?.DeepClone() as JsonObject; s.Commercial = b["commercial"]?.GetValue<bool>() ?? false; }
        else return Results.NotFound();
        return Results.Json(new { ok = true });
    }
});

// ---------------------------------------------------------------- Realtime Database
app.Map("/rtdb/{**path}", async (HttpContext cx, string? path) =>
{
    var rq = cx.Request;
    if (path is null || !path.EndsWith(".json")) return Results.NotFound();
    var segs = path[..^5].Split('/', StringSplitOptions.RemoveEmptyEntries);
    string? uid;
    lock (gate) uid = IdUser(rq.Query["auth"])?.Uid;
    // Any unexpired ID token may read and write any path, apart from the ticket check on POST,
    // whereas the real database applies the project's security rules.
    if (uid is null) return Results.Json(new { error = "Permission denied" }, statusCode: 401);
    if (rq.Method == "GET" && rq.Headers.Accept.ToString().Contains("text/event-stream"))
    {
        await Stream(cx, segs);
        return Results.Empty;
    }
    JsonNode? body = null;
    if (rq.Method == "POST")
    {
        var text = await new StreamReader(rq.Body).ReadToEndAsync();
        try { body = JsonNode.Parse(text); }
        catch (System.Text.Json.JsonException) { return Results.Json(new { error = "Invalid data; couldn't parse JSON object, array, or value." }, statusCode: 400); }
        body = Resolve(body, Now());
    }
    lock (gate)
    {
        switch (rq.Method)
        {
            case "GET": return Json(Get(segs));
            case "DELETE": Write(segs, null); return Json(null);
            case "POST":
                if (!TicketOk(body, segs, uid)) break;
                var key = PushKey();
                Write([.. segs, key], body);
                return Results.Json(new { name = key });
            // Only GET, POST and DELETE are served here, whereas the database's REST API also
            // takes PUT and PATCH.
            default: return Results.StatusCode(405);
        }
        return Results.Json(new { error = "Permission denied" }, statusCode: 401);
    }
});

app.Run();

// ---------------------------------------------------------------- helpers
async Task Stream(HttpContext cx, string[] segs)
{
    var ct = cx.RequestAborted;
    var l = (segs, Channel.CreateUnbounded<string>());
    cx.Response.ContentType = "text/event-stream";
    cx.Response.Headers.CacheControl = "no-cache";
    lock (gate) { listeners.Add(l); Send(l, "/", Get(segs)); }
    try
    {
        while (!ct.IsCancellationRequested)
        {
            using var ka = CancellationTokenSource.CreateLinkedTokenSource(ct);
            ka.CancelAfter(30_000);
            string msg;
            try { msg = await l.Item2.Reader.ReadAsync(ka.Token); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { msg = "event: keep-alive\ndata: null\n\n"; }
            await cx.Response.WriteAsync(msg, ct);
            await cx.Response.Body.FlushAsync(ct);
        }
    }
    catch (OperationCanceledException) { }
    finally { lock (gate) listeners.Remove(l); }
}

void Send((string[] Path, Channel<string> Ch) l, string rel, JsonNode? data)
    => l.Ch.Writer.TryWrite($"event: put\ndata: {new JsonObject { ["path"] = rel, ["data"] = data?.DeepClone() }.ToJsonString()}\n\n");

void Write(string[] segs, JsonNode? v) { db = Put(db, segs, 0, v); Notify(segs); }

// A write at w reaches the listeners at or above it as an event at its relative path, and those
// below it as a new snapshot of their own node.
void Notify(string[] w)
{
    foreach (var l in listeners)
        if (w.Length >= l.Path.Length && w.Take(l.Path.Length).SequenceEqual(l.Path))
            Send(l, "/" + string.Join('/', w[l.Path.Length..]), Get(w));
        else if (l.Path.Take(w.Length).SequenceEqual(w))
            Send(l, "/", Get(l.Path));
}

JsonNode? Get(string[] segs)
{
    var n = db;
    foreach (var s in segs) n = (n as JsonObject)?[s];
    return n;
}

// Signalling writes that carry a session ticket must carry one issued to this user for this PC.
bool TicketOk(JsonNode? v, string[] segs, string uid)
    => v is not JsonObject o || o["ticket"] is not JsonValue jv || !jv.TryGetValue<string>(out var tk)
       || tickets.TryGetValue(tk, out var t) && t.Uid == uid && t.Exp > Now() / 1000
          && (string.Join('/', segs) + "/").StartsWith($"users/{uid}/pcs/{t.Room}/");

string PushKey()
{
    const string chars = "-0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ_abcdefghijklmnopqrstuvwxyz";
    long now = Now();
    pushSeq = now == lastPush ? pushSeq + 1 : 0;   // keys made in the same millisecond still sort in order
    lastPush = now;
    var k = new char[20];
    for (int i = 7; i >= 0; i--, now /= 64) k[i] = chars[(int)(now % 64)];
    // Characters 8 to 11 hold the same-millisecond counter and only the last 8 are random, whereas
    // Firebase push IDs keep 12 random characters and increment them.
    for (int i = 11, q = pushSeq; i >= 8; i--, q /= 64) k[i] = chars[q % 64];
    for (int i = 12; i < 20; i++) k[i] = chars[RandomNumberGenerator.GetInt32(64)];
    return new string(k);
}

IResult SignUp(JsonObject b)
{
    var email = Str(b, "email")?.Trim().ToLowerInvariant();
    var pw = Str(b, "password");
    if (string.IsNullOrEmpty(email)) return FbErr("MISSING_EMAIL");
    if (!emailRx.IsMatch(email)) return FbErr("INVALID_EMAIL");
    if (string.IsNullOrEmpty(pw)) return FbErr("MISSING_PASSWORD");
    if (pw.Length < 6) return FbErr("WEAK_PASSWORD : Password should be at least 6 characters");
    if (ByEmail(email) is not null) return FbErr("EMAIL_EXISTS");
    var uid = Rand(14);
    var u = users[uid] = new() { Uid = uid, Email = email };
    u.PwHash = Hash(u.Uid, pw);
    u.Providers.Add("password");
    return Results.Json(Tokens(u));
}

IResult SignIn(JsonObject b)
{
    var email = Str(b, "email")?.Trim();
    var pw = Str(b, "password");
    if (string.IsNullOrEmpty(email) || !emailRx.IsMatch(email)) return FbErr("INVALID_EMAIL");
    if (string.IsNullOrEmpty(pw)) return FbErr("MISSING_PASSWORD");
    var u = ByEmail(email);
    if (u?.PwHash is null || !Same(u.PwHash, Hash(u.Uid, pw))) return FbErr("INVALID_LOGIN_CREDENTIALS");
    var r = Tokens(u);
    r["registered"] = true;
    return Results.Json(r);
}

IResult SignInIdp(JsonObject b)
{
    var pb = QueryHelpers.ParseQuery(Str(b, "postBody") ?? "");
    if (pb["providerId"] != "google.com") return FbErr("INVALID_PROVIDER_ID");
    if (!gTokens.TryGetValue(pb["id_token"].ToString(), out var g) || g.Exp < Now()) return FbErr("INVALID_IDP_RESPONSE : Invalid Idp Response: the Google id_token is not allowed to be used with this application.");
    var u = ByEmail(g.Email);
    if (u is null) { var uid = Rand(14); u = users[uid] = new() { Uid = uid, Email = g.Email }; }
    if (!u.Providers.Contains("google.com")) u.Providers.Insert(0, "google.com");
    u.Verified = true;   // Google vouches for the address
    return Results.Json(Tokens(u));
}

IResult SendOob(JsonObject b, string bas)
{
    var kind = Str(b, "requestType");
    var u = kind switch
    {
        "VERIFY_EMAIL" => IdUser(Str(b, "idToken")),
        "PASSWORD_RESET" => ByEmail(Str(b, "email")),
        _ => null
    };
    if (u is null)
        return FbErr(kind == "VERIFY_EMAIL" ? "INVALID_ID_TOKEN" : kind != "PASSWORD_RESET" ? "INVALID_REQ_TYPE"
            : string.IsNullOrEmpty(Str(b, "email")) ? "MISSING_EMAIL" : "EMAIL_NOT_FOUND");
    var oob = Rand(16);
    oobs[oob] = (kind!, u.Uid);
    var link = $"{bas}/{(kind == "VERIFY_EMAIL" ? "verify" : "reset")}?oobCode={oob}";
    outbox.Add((u.Email!, kind!, link));
    Log($"[mail] {kind} to {u.Email}: {link}");
    return Results.Json(new { email = u.Email });
}

string? Open(Session s, string user, string pc)
{
    if (s.State == "expired") return "This link expired.";
    if (s.State != "waiting") return "This session isn't waiting for a customer.";
    s.State = "ready"; s.ReadyAt = Now();
    s.User = user; s.Pc = pc;
    s.ConnId = RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString();
    s.Passcode = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
    // What the customer's app publishes for the viewer (ConnectByIdClient.FetchHostnameAsync).
    Write(["connections", s.ConnId, "host"], new JsonObject { ["hostname"] = pc, ["user"] = user, ["ts"] = Now() });
    return null;
}

// A waiting link lapses at expiresAt; a ready session ends at the plan's session length.
void Age(Session s)
{
    if (s.State == "waiting" && Now() >= s.ExpiresAt) s.State = "expired";
    if (s.State == "ready" && Now() >= s.ReadyAt + s.Team.SessionMaxMin * 60_000L) { s.State = "ended"; s.Reason = "limit"; }
}

JsonObject Plan(Team t)
{
    int left = Math.Max(0, t.SessionsMax - t.SessionsUsed);
    var reason = t.Reason ?? (t.Kind != "trial" ? null
        : Now() >= t.TrialEndsAt ? "Your free trial has ended. Choose a plan in the console to keep going."
        : left == 0 ? "Your free trial has no sessions left. Choose a plan in the console to keep going." : null);
    return new()
    {
        ["active"] = reason is null, ["kind"] = t.Kind, ["reason"] = reason, ["trialEndsAt"] = t.TrialEndsAt,
        ["sessionsLeft"] = left, ["sessionsMax"] = t.SessionsMax, ["sessionMaxMin"] = t.SessionMaxMin, ["seats"] = t.Seats
    };
}

JsonObject Tokens(User u)
{
    var rt = Rand(32);
    refresh[rt] = u.Uid;
    return new() { ["localId"] = u.Uid, ["email"] = u.Email, ["idToken"] = MintId(u), ["refreshToken"] = rt, ["expiresIn"] = "3600" };
}

string MintId(User u)
{
    var exp = Now() / 1000 + 3600;
    var t = Jwt(new JsonObject { ["iss"] = "https://securetoken.google.com/stand-in", ["sub"] = u.Uid, ["user_id"] = u.Uid, ["email"] = u.Email, ["email_verified"] = u.Verified, ["exp"] = exp });
    idTokens[t] = (u.Uid, exp * 1000);
    return t;
}

User? IdUser(string? idToken) => idToken is not null && idTokens.TryGetValue(idToken, out var t) && t.Exp > Now() ? users[t.Uid] : null;
User? ByEmail(string? email) => users.Values.FirstOrDefault(u => u.Email is not null && u.Email == email?.Trim().ToLowerInvariant());
void Revoke(string uid) { foreach (var k in refresh.Where(p => p.Value == uid).Select(p => p.Key).ToList()) refresh.Remove(k); }
string Hmac(string s) => Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(hmacKey), Encoding.UTF8.GetBytes(s)));
void Log(string line) { Console.WriteLine(line); lock (logPath) File.AppendAllText(logPath, $"{DateTime.UtcNow:O} {line}\n"); }

static async Task<JsonObject> Body(HttpRequest rq)
{
    try { return JsonNode.Parse(await new StreamReader(rq.Body).ReadToEndAsync()) as JsonObject ?? new(); }
    catch (System.Text.Json.JsonException) { return new(); }
}
static string? Str(JsonObject o, string k) => o[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
static IResult FbErr(string code, int status = 400) => Results.Json(new { error = new { code = status, message = code } }, statusCode: status);
static IResult FnErr(int status, string msg) => Results.Json(new { error = msg }, statusCode: status);
static IResult Json(JsonNode? n) => Results.Content(n?.ToJsonString() ?? "null", "application/json");
static IResult Page(string html, int status = 200) => Results.Content("<!doctype html><meta charset=utf-8><body style=\"font-family:sans-serif\">" + html, "text/html", null, status);
static string Enc(string? s) => System.Net.WebUtility.HtmlEncode(s ?? "");
static string Base(HttpRequest rq) => $"{rq.Scheme}://{rq.Host}";
static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
static string Rand(int bytes) => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(bytes));
static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
// This token is unsigned (alg none with a random tail) and counts only if it is found in this
// process's tables, whereas Firebase and Google ID tokens are RS256-signed and can be checked
// against public keys.
static string Jwt(JsonObject claims) => B64("{\"alg\":\"none\",\"typ\":\"JWT\"}"u8.ToArray()) + "." + B64(Encoding.UTF8.GetBytes(claims.ToJsonString())) + "." + Rand(16);
static string GoogleSub(string email) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(email)))[..21];
static string Hash(string uid, string pw) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(uid + ":" + pw)));
static bool Same(string? a, string b) => a is not null && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));

// Replaces server values and drops nulls, as the database stores them.
static JsonNode? Resolve(JsonNode? n, long now)
{
    if (n is not JsonObject o) return n;
    if (o.Count == 1 && o[".sv"] is JsonValue sv && sv.TryGetValue<string>(out var s) && s == "timestamp") return JsonValue.Create(now);
    foreach (var k in o.Select(p => p.Key).ToList())
    {
        var c = o[k];
        o.Remove(k);
        if (Resolve(c, now) is { } r) o[k] = r;
    }
    return o.Count == 0 ? null : o;
}

// Sets the value at s[i..] under n and returns the new n; emptied objects disappear, as in the database.
static JsonNode? Put(JsonNode? n, string[] s, int i, JsonNode? v)
{
    if (i == s.Length) return v is JsonObject { Count: 0 } ? null : v;
    var o = n as JsonObject ?? new JsonObject();
    var c = o[s[i]];
    o.Remove(s[i]);
    if (Put(c, s, i + 1, v) is { } r) o[s[i]] = r;
    return o.Count == 0 ? null : o;
}

sealed class User
{
    public string Uid = "";
    public string? Email, PwHash;
    public bool Verified;
    public List<string> Providers = [];
    public Team? Team;
}

sealed class Team
{
    public string Name = "", Kind = "trial";
    public string? Reason;   // set: the plan is inactive for this reason
    public long TrialEndsAt;
    public int SessionsMax = 10, SessionsUsed, SessionMaxMin = 60, Seats = 1;
}

sealed class Session
{
    public string Code = "", Link = "", Owner = "", State = "waiting";
    public required Team Team;
    public long ExpiresAt, ReadyAt;
    public string? ConnId, Passcode, User, Pc, Reason, Comment;
    public int? Rating;
    public JsonObject? Cbi;
    public bool Commercial;
}
