/*
 * A remote-support panel that lets a technician create a one-time session link, wait for the
 * customer to accept it, and then hand the connection details to the viewer. Clicking Start or
 * Resume only moves to Starting and raises StartRequested. The host then calls Begin with a
 * refresh token, which is exchanged for a cached ID token and used for every backend POST. While
 * waiting, a 1 s timer runs the expiry countdown and a 2 s poll watches the session state. On
 * "ready" the panel saves the session for a later resume and raises Ready. After the session ends,
 * it keeps polling for up to three minutes to show the customer's rating.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IxbeNex;

/// <summary>
/// Every UI change goes through SetPhase, and both timers are WinForms timers, so their ticks and
/// the code after each await run on the UI thread.
/// </summary>
internal sealed class SupportSessionPanel : UserControl
{
    /// <summary>
    /// The usual flow is Idle → Starting → Waiting → Connected → Ended, and Fail can jump to Failed
    /// from any step; OnCancelAsync returns to Idle from any phase.
    /// </summary>
    private enum Phase { Idle, Starting, Waiting, Connected, Ended, Failed }

    /// <summary>
    /// Holds the base URL with exactly one trailing slash, because PostAsync appends the function
    /// name directly to it.
    /// </summary>
    private static readonly string Functions;
    private const string ApiKey = "YOUR_FIREBASE_API_KEY";
    /// <summary>
    /// A single client is shared by every panel; when the 20-second timeout is hit it throws, and
    /// each caller's try/catch turns that into a log line or a Fail message.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    static SupportSessionPanel()
    {
        // An unset or empty variable falls back to the built-in base.
        var b = Environment.GetEnvironmentVariable("EVSARIX_SUPPORT_FN_BASE");
        // Trailing slashes are trimmed before one is added, so a value ending in "api//" becomes
        // "api/".
        Functions = (b != null && b.Length > 0 ? b.TrimEnd('/') : "https://functions.quicksupport.example") + "/";
    }

    /// <summary>
    /// Polls every 2 s while Waiting; EnterConnected and ShowEnded slow it to 5 s. _tick drives
    /// only the countdown text.
    /// </summary>
    private readonly System.Windows.Forms.Timer _poll = new() { Interval = 2000 };
    private readonly System.Windows.Forms.Timer _tick = new() { Interval = 1000 };

    private Phase _phase = Phase.Idle;
    /// <summary>
    /// When Begin or CheckTeamAsync receives a different refresh token, it replaces this one and
    /// clears _idToken, which forces a new exchange.
    /// </summary>
    private string? _refreshToken, _idToken;
    private DateTime _idTokenAt = DateTime.MinValue;
    private string? _sessionCode;
    /// <summary>
    /// The expiry time in Unix milliseconds; 0 means the server sent none, and UpdateCountdown then
    /// does nothing.
    /// </summary>
    private long _expiresAtMs;
    /// <summary>
    /// Stops overlapping polls, because a timer tick can fire while the previous PollAsync is still
    /// waiting on the network.
    /// </summary>
    private bool _polling;
    /// <summary>
    /// Remembers whether Starting came from Resume or Start, so Begin can choose ResumeAsync or
    /// CreateAsync.
    /// </summary>
    private bool _pendingResume;
    private string? _connId, _passcode;
    private string? _custUser, _custPc;
    public const string ConsoleUrl = "https://quicksupport.example/console/";
    /// <summary>
    /// Starts as true so Start is enabled before any team check has finished.
    /// </summary>
    private bool _planActive = true;
    /// <summary>
    /// Kept so a rating that arrives later can be appended to the same text.
    /// </summary>
    private string _endedMessage = "";
    private JsonElement? _lastTeam;      // cached team block (null = not in a team), replayed to later handles
    /// <summary>
    /// Tells "checked, not in a team" (_lastTeam null, _haveTeam true) apart from "never checked",
    /// which OnHandleCreated must not apply.
    /// </summary>
    private bool _haveTeam;
    private DateTime _feedbackUntil = DateTime.MinValue;   // keep polling for the customer's post-call rating

    public event Action? StartRequested;                     // ask the auth window for a sign-in refresh token
    public event Action<string, string>? Ready;              // (connectionId, passcode) → tray connects the viewer
    public event Action<bool>? MembershipChanged;            // did this account end up in a team? (drives tab visibility)

    private readonly Label _title = new(), _intro = new();
    private readonly Button _start = new();
    private readonly Button _resume = new();   // offered when a saved Active session exists
    private readonly Label _linkCaption = new(), _code = new(), _codeCaption = new();
    private readonly TextBox _link = new();
    private readonly Button _copyLink = new(), _copyCode = new();
    private readonly Label _status = new(), _plan = new();
    private readonly LinkLabel _console = new();
    private readonly Button _primary = new(), _cancel = new();

    /// <summary>
    /// Builds and wires every child once and ends in Idle, so visibility is correct before the
    /// control is first shown.
    /// </summary>
    public SupportSessionPanel()
    {
        BackColor = Theme.Panel; ForeColor = Theme.Text; Font = new Font("Segoe UI", 9.5f);
        DoubleBuffered = true;
        _title.Font = new Font("Segoe UI Semibold", 13f, FontStyle.Bold); _title.AutoSize = false;
        _intro.ForeColor = Theme.Text2; _intro.AutoSize = false;

        StyleButton(_start, "Start support session", true);
        _start.Font = new Font("Segoe UI Semibold", 10.5f, FontStyle.Bold);
        _start.Click += (_, _) => RequestStart();

        StyleButton(_resume, "Resume session", false);
        _resume.Click += (_, _) => RequestResume();

        _linkCaption.Text = "Send this link to your customer"; _linkCaption.ForeColor = Theme.Muted; _linkCaption.AutoSize = true;
        _link.ReadOnly = true; _link.BorderStyle = BorderStyle.FixedSingle;
        _link.BackColor = Theme.Panel2; _link.ForeColor = Theme.Text; _link.Font = new Font("Segoe UI", 10.5f);
        StyleButton(_copyLink, "Copy link", true);
        _copyLink.Click += (_, _) => Copy(_link.Text, _copyLink, "Copy link");

        _codeCaption.Text = "Or read them this code (they type it into the app)"; _codeCaption.ForeColor = Theme.Muted; _codeCaption.AutoSize = true;
        _code.AutoSize = true; _code.Font = new Font("Consolas", 24f, FontStyle.Bold); _code.ForeColor = Theme.Accent2;
        StyleButton(_copyCode, "Copy code", false);
        _copyCode.Click += (_, _) => Copy(_sessionCode ?? "", _copyCode, "Copy code");

        _status.ForeColor = Theme.Text2; _status.AutoSize = false;

        _plan.ForeColor = Theme.Muted; _plan.AutoSize = false;

        _console.Text = "Manage team and billing ↗"; _console.LinkColor = Theme.Accent2; _console.ActiveLinkColor = Theme.Accent2;
        _console.AutoSize = true;
        _console.LinkClicked += (_, _) => { try { Process.Start(new ProcessStartInfo(ConsoleUrl) { UseShellExecute = true }); } catch { } };

        StyleButton(_primary, "Reconnect", true);
        _primary.Click += (_, _) => Reconnect();
        StyleButton(_cancel, "Cancel session", false);
        _cancel.Click += async (_, _) => await OnCancelAsync();

        // Every child is added up front; phases only show and hide them and never add or remove
        // controls.
        Controls.AddRange(new Control[] { _title, _intro, _start, _resume, _linkCaption, _link, _copyLink, _codeCaption, _code, _copyCode, _status, _plan, _console, _primary, _cancel });
        Resize += (_, _) => LayoutChildren();
        _status.TextChanged += (_, _) => LayoutChildren();   // status text length changes the wrapped height
        _plan.TextChanged += (_, _) => LayoutChildren();
        // The handler is async void, so PollAsync catches its own exceptions and always clears
        // _polling in finally.
        _poll.Tick += async (_, _) => await PollAsync();
        _tick.Tick += (_, _) => UpdateCountdown();
        SetPhase(Phase.Idle);
    }

    /// <summary>
    /// For example, a 144 DPI screen gives a scale of 1.5, so Px(16) is 24.
    /// </summary>
    private float DpiScale => DeviceDpi / 96f;
    // Mono's WinForms has no Control.DeviceDpi. The screen's DPI is what net48 reports for a window
    // that isn't per-monitor aware, so the layout scales the same on Windows.
    internal static new readonly int DeviceDpi = ScreenDpi();
    /// <summary>
    /// Read once from the desktop's graphics context when the type initializes, so every monitor
    /// uses the same value.
    /// </summary>
    private static int ScreenDpi() { using var g = Graphics.FromHwnd(IntPtr.Zero); return (int)g.DpiX; }
    /// <summary>
    /// Math.Round rounds halves to even, so at 120 DPI (1.25) Px(58) is 72.5 and becomes 72.
    /// </summary>
    private int Px(int v) => (int)Math.Round(v * DpiScale);

    // Sized to the text (labels growing downward) so nothing clips or overlaps at any DPI.
    private static int Fit(Label l, int w, int min)
        => Math.Max(min, TextRenderer.MeasureText(l.Text ?? "", l.Font, new Size(Math.Max(1, w), int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl).Height + 4);

    /// <summary>
    /// Places every child, hidden or not. The preflight group (intro, start, plan) and the waiting
    /// group (link, code) share the space under the title, because SetPhase shows only one of them.
    /// Each line depends on the Bottom set by an earlier line, so the order matters.
    /// </summary>
    private void LayoutChildren()
    {
        int pad = Px(16), w = ClientSize.Width - pad * 2;
        _title.SetBounds(pad, Px(12), w, Px(28));
        _intro.SetBounds(pad, _title.Bottom + Px(4), w, Fit(_intro, w, Px(58)));
        int bw = Math.Min(w, Px(260));
        _start.SetBounds(pad, _intro.Bottom + Px(10), bw, Px(40));
        _resume.SetBounds(pad, _start.Bottom + Px(10), Math.Min(w, Px(360)), Px(34));
        // SetPhase sets _resume.Visible before it calls this method, so the plan line knows
        // whether to sit under Resume or under Start.
        int planTop = (_resume.Visible ? _resume.Bottom : _start.Bottom) + Px(12);
        _plan.SetBounds(pad, planTop, w, Fit(_plan, w, Px(40)));
        _console.Location = new Point(pad, _plan.Bottom + Px(2));

        _linkCaption.Location = new Point(pad, _title.Bottom + Px(10));
        int bwL = Px(100);
        _link.SetBounds(pad, _linkCaption.Bottom + Px(4), Math.Max(Px(120), w - bwL - Px(8)), Px(28));
        // Set one pixel higher and two pixels taller than the link box, so the button spans the
        // box's border.
        _copyLink.SetBounds(_link.Right + Px(8), _link.Top - 1, bwL, Px(30));
        _codeCaption.Location = new Point(pad, _link.Bottom + Px(14));
        _code.Location = new Point(pad - Px(2), _codeCaption.Bottom + Px(2));
        _copyCode.SetBounds(_copyLink.Left, _codeCaption.Bottom + Px(8), bwL, Px(30));

        // In Waiting the status sits below the large code; in the other phases the link group is
        // hidden, so it sits just under the title.
        int statusTop = _phase == Phase.Waiting ? _code.Top + Px(48) : _title.Bottom + Px(8);
        _status.SetBounds(pad, statusTop, w, Fit(_status, w, Px(76)));
        int btnTop = _status.Bottom + Px(6);
        // Cancel moves right of Reconnect only in Connected, the one phase where _primary is
        // shown.
        if (_primary.Visible) { _primary.SetBounds(pad, btnTop, Px(130), Px(32)); _cancel.SetBounds(_primary.Right + Px(10), btnTop, Px(170), Px(32)); }
        else _cancel.SetBounds(pad, btnTop, Px(170), Px(32));

        // In Failed the console link, which is shown then, moves below the buttons instead of its
        // preflight spot under the plan line, which lies inside the status area.
        if (_phase == Phase.Failed) _console.Location = new Point(pad, _cancel.Bottom + Px(10));
    }

    /// <summary>
    /// All visibility, captions and colours come from the phase here. Callers use SetPhase(_phase)
    /// to refresh after the plan text or _planActive changes. It reads the saved-session store on
    /// every call and finishes by laying out again.
    /// </summary>
    private void SetPhase(Phase p)
    {
        _phase = p;
        bool preflight = p is Phase.Idle or Phase.Starting;
        _intro.Visible = preflight; _start.Visible = preflight;
        _start.Enabled = p == Phase.Idle && _planActive;          // a plain lapse shows here, pre-emptively, not after the link already shows
        _plan.Visible = preflight && _plan.Text.Length > 0;
        _console.Visible = preflight || p == Phase.Failed;
        // The Starting caption reads _pendingResume, so both request methods set that flag before
        // calling SetPhase.
        _start.Text = p == Phase.Starting ? (_pendingResume ? "Resuming…" : "Creating link…") : "Start support session";
        var saved = SupportSessionStore.Load();
        // Resume is offered only in Idle and only while a saved record exists; its caption is
        // updated whenever a record exists, even while hidden.
        _resume.Visible = (p == Phase.Idle && saved != null);
        if (saved != null) _resume.Text = "↺  Resume session with " + Who(saved.User, saved.Pc);
        bool code = p == Phase.Waiting;
        foreach (var c in new Control[] { _linkCaption, _link, _copyLink, _codeCaption, _code, _copyCode }) c.Visible = code;
        _status.Visible = p is Phase.Waiting or Phase.Connected or Phase.Ended or Phase.Failed;
        _primary.Visible = p == Phase.Connected;
        _cancel.Visible = p is Phase.Waiting or Phase.Connected or Phase.Ended or Phase.Failed;
        _status.ForeColor = p == Phase.Failed ? Theme.Red : p == Phase.Connected ? Theme.Green : Theme.Text2;
        // Ended and Failed both show "Start another session", and that button runs the same
        // OnCancelAsync that resets to Idle.
        _cancel.Text = p switch { Phase.Waiting => "Cancel session", Phase.Connected => "Done", _ => "Start another session" };
        _title.Text = p switch
        {
            Phase.Idle or Phase.Starting => "Help someone on their PC",
            Phase.Waiting => "Waiting for your customer…",
            Phase.Connected => "In a support session",
            Phase.Ended => "Session ended",
            _ => "Support session"
        };
        // The intro is rewritten only for the preflight phases; in the others it keeps its old
        // text but is hidden.
        _intro.Text = p is Phase.Idle or Phase.Starting
            ? "Start a session to get a one-time link. Your customer opens it on the PC that needs help, runs the small app it downloads and clicks Allow. Nothing is installed on their PC, and no ID or password is read over the phone."
            : _intro.Text;
        LayoutChildren();
    }

    /// <summary>
    /// For example, a null user and the PC name "DESK-7" give "your customer on DESK-7".
    /// </summary>
    private static string Who(string? user, string? pc) => (string.IsNullOrEmpty(user) ? "your customer" : user) + " on " + (string.IsNullOrEmpty(pc) ? "their PC" : pc);

    /// <summary>
    /// A primary button is filled with the accent colour and has no border; a secondary one uses
    /// the panel colour with a 1 px border.
    /// </summary>
    private void StyleButton(Button b, string text, bool primary)
    {
        b.Text = text;
        b.FlatStyle = FlatStyle.Flat;
        b.FlatAppearance.BorderSize = primary ? 0 : 1;
        b.FlatAppearance.BorderColor = Theme.Border;
        b.BackColor = primary ? Theme.Accent : Theme.Panel2;
        b.ForeColor = Color.White;
        b.Cursor = Cursors.Hand;
    }

    /// <summary>
    /// Empty text does nothing, and a clipboard failure leaves the caption unchanged. After a
    /// successful copy, a one-shot 1.5 s timer restores the label and disposes itself.
    /// </summary>
    private static void Copy(string text, Button b, string label)
    {
        if (string.IsNullOrEmpty(text)) return;
        try { Clipboard.SetText(text); b.Text = "Copied ✓"; } catch { return; }
        var t = new System.Windows.Forms.Timer { Interval = 1500 };
        t.Tick += (_, _) => { b.Text = label; t.Dispose(); };
        t.Start();
    }

    // --- actions ---
    public void RequestStart()
    {
        if (_phase != Phase.Idle) return;            // a double-tap/double-click must not fire twice
        // Cleared so that Begin creates a fresh session instead of resuming.
        _pendingResume = false;
        SetPhase(Phase.Starting);
        StartRequested?.Invoke();
    }

    private void RequestResume()
    {
        if (_phase != Phase.Idle || SupportSessionStore.Load() == null) return;   // nothing saved → normal start
        // Set before SetPhase so the button shows "Resuming…".
        _pendingResume = true;
        SetPhase(Phase.Starting);
        StartRequested?.Invoke();
    }

    /// <summary>
    /// The host calls this after StartRequested. Its steps run in order: reject a missing token,
    /// swap in a changed refresh token, then resume or create. Both of those catch their own
    /// network errors.
    /// </summary>
    public async void Begin(string? refreshToken)
    {
        if (string.IsNullOrEmpty(refreshToken)) { Fail("Couldn't read your sign-in. Sign out and back in, then try again."); return; }
        // A different refresh token makes the cached ID token invalid.
        if (_refreshToken != refreshToken) { _refreshToken = refreshToken; _idToken = null; }
        if (_pendingResume) { _pendingResume = false; TrayLog.Info("[support] resuming saved session…"); await ResumeAsync(); return; }
        TrayLog.Info("[support] creating session…");
        await CreateAsync();
    }

    // Called by the tray right after sign-in/refresh; decides whether the Support tab exists at all.
    // Null = couldn't tell (offline/outdated backend) — keep the current tab state.
    public async Task<bool?> CheckTeamAsync(string? refreshToken)
    {
        // A missing token returns null, meaning unknown, so the host keeps the current tab state
        // rather than hiding it.
        if (string.IsNullOrEmpty(refreshToken)) return null;
        if (_refreshToken != refreshToken) { _refreshToken = refreshToken; _idToken = null; }
        return await RefreshTeamAsync();
    }

    /// <summary>
    /// Returns true or false for team membership, or null when it can't tell. It may run
    /// fire-and-forget after create or end. UI updates go through BeginInvoke only when a handle
    /// exists; otherwise the result is cached for OnHandleCreated.
    /// </summary>
    private async Task<bool?> RefreshTeamAsync()
    {
        try
        {
            var tok = await IdTokenAsync();
            if (tok == null) return null;
            var (st, data) = await PostAsync("supportTeamGet", new { idToken = tok });
            // On 404, _haveTeam stays false, so OnHandleCreated won't later apply a null team and
            // grey out Start.
            if (st == 404) { TrayLog.Info("[support] team check: teams not on this server — Support tab shown without a team"); _lastTeam = null; _haveTeam = false; if (IsHandleCreated) BeginInvoke(new Action(() => { _plan.Text = ""; _planActive = true; SetPhase(_phase); })); MembershipChanged?.Invoke(true); return true; }   // backend not live yet → no gate
            // Any other non-200 status returns null and leaves the cached team and plan untouched.
            if (st != 200) { TrayLog.Info($"[support] team check HTTP {st}"); return null; }
            // Only an object counts as a team; a missing or null "team" means not in a team.
            bool inTeam = data.TryGetProperty("team", out JsonElement tEl) && tEl.ValueKind == JsonValueKind.Object;
            // Clone gives an element that doesn't depend on its parent document, so it can be kept
            // and replayed later.
            var team = inTeam ? tEl.Clone() : (JsonElement?)null;
            _lastTeam = team; _haveTeam = true;
            if (IsHandleCreated) BeginInvoke(new Action(() => ApplyTeam(team)));
            TrayLog.Info("[support] team check: " + (inTeam ? "member" : "not in a team"));
            MembershipChanged?.Invoke(inTeam);
            return inTeam;
        }
        catch (Exception e) { TrayLog.Info("[support] team check failed: " + e.Message); return null; }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        if (_haveTeam) ApplyTeam(_lastTeam);   // refresh may have completed before the tab ever showed
    }

    /// <summary>
    /// A null team clears the plan line and sets _planActive to false, which greys out Start.
    /// Otherwise it builds one summary line from the plan object, and missing numbers count as 0.
    /// </summary>
    private void ApplyTeam(JsonElement? team)
    {
        if (team == null) { _plan.Text = ""; _planActive = false; SetPhase(_phase); return; }
        var t = team.Value;
        string name = Str(t, "name") ?? "Your team";
        JsonElement planEl;
        // When "plan" is missing or not an object, this is default(JsonElement) with ValueKind
        // Undefined, so Num returns 0 and active is false.
        var plan = t.TryGetProperty("plan", out planEl) && planEl.ValueKind == JsonValueKind.Object ? planEl : default;
        long Num(string k) => plan.ValueKind == JsonValueKind.Object && plan.TryGetProperty(k, out var v) && v.TryGetInt64(out var n) ? n : 0L;
        bool active = plan.ValueKind == JsonValueKind.Object && plan.TryGetProperty("active", out var a) && a.ValueKind == JsonValueKind.True;
        string kind = plan.ValueKind == JsonValueKind.Object ? (Str(plan, "kind") ?? "") : "";
        string text;
        // An inactive plan shows the team name and the server's reason, coloured red below.
        if (!active) text = $"{name} · " + (Str(plan, "reason") ?? "Your Quick Support plan isn't active.");
        else if (kind == "trial")
        {
            // Milliseconds until the trial ends; the value is negative once the trial has ended.
            long days = Num("trialEndsAt") - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Rounds up to whole days: 1.5 days left (129,600,000 ms) becomes 2; a negative value
            // is clamped to 0.
            int daysLeft = Math.Max(0, (int)Math.Ceiling((double)days / 86_400_000));
            text = $"{name} · Free trial: {Num("sessionsLeft")} of {Num("sessionsMax")} sessions left, {daysLeft} day{(daysLeft == 1 ? "" : "s")} left · " +
                   $"up to {Num("sessionMaxMin")} min per session";
        }
        else text = $"{name} · {Num("seats")} technician seat{(Num("seats") == 1 ? "" : "s")} · sessions up to {Num("sessionMaxMin") / 60} h";
        _plan.Text = text;
        _plan.ForeColor = active ? Theme.Muted : Theme.Red;
        _planActive = active;          // set before SetPhase, which greys Start when false
        SetPhase(_phase);              // re-lay out: the line may wrap to two lines
    }

    /// <summary>
    /// Returns the cached ID token for 50 minutes; after that it exchanges the refresh token
    /// through a form POST. A non-success status returns null, and the next call tries again.
    /// </summary>
    private async Task<string?> IdTokenAsync()
    {
        if (_idToken != null && DateTime.UtcNow - _idTokenAt < TimeSpan.FromMinutes(50)) return _idToken;
        if (_refreshToken == null) return null;
        var resp = await Http.PostAsync(ObmeTix.AccountAuth.AuthBase("securetoken") + "/v1/token?key=" + ApiKey,
            new StringContent("grant_type=refresh_token&refresh_token=" + Uri.EscapeDataString(_refreshToken), Encoding.UTF8, "application/x-www-form-urlencoded"));
        if (!resp.IsSuccessStatusCode) return null;
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
        // A successful reply without "id_token" stores null but still stamps the time, so the next
        // call exchanges again.
        _idToken = doc.RootElement.TryGetProperty("id_token", out var t) ? t.GetString() : null;
        _idTokenAt = DateTime.UtcNow;
        return _idToken;
    }

    /// <summary>
    /// Returns the HTTP status and a cloned root. A body that doesn't start with "{", such as an
    /// HTML error page, is replaced with an object that has an "error" string, so callers can
    /// always read Str(data, "error").
    /// </summary>
    private static async Task<(int status, JsonElement body)> PostAsync(string fn, object payload)
    {
        var resp = await Http.PostAsync(Functions + fn, new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json"));
        var text = await resp.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(text.TrimStart().StartsWith("{") ? text : "{\"error\":\"The ValriDex support service isn't available right now.\"}");
        // The clone stays valid after the using declaration disposes the document.
        return ((int)resp.StatusCode, doc.RootElement.Clone());
    }

    /// <summary>
    /// Returns only string values; a number or null under the key returns null.
    /// </summary>
    private static string? Str(JsonElement e, string p) => e.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Exchanges the token, asks the backend for a session and moves to Waiting. Any exception,
    /// including a timeout, becomes a connection Fail message.
    /// </summary>
    private async Task CreateAsync()
    {
        try
        {
            var tok = await IdTokenAsync();
            if (tok == null) { Fail("Couldn't verify your sign-in. Sign out and back in, then try again."); return; }
            var (status, data) = await PostAsync("supportCreate", new { idToken = tok });
            // A non-200 status prefers the server's own error text and falls back to one that
            // includes the status.
            if (status != 200) { Fail(Str(data, "error") ?? $"Couldn't create a session (HTTP {status})."); return; }

            _sessionCode = Str(data, "code");
            _link.Text = Str(data, "link") ?? "";
            // With no expiresAt, no local countdown or expiry happens; only a polled "expired"
            // state ends the wait.
            _expiresAtMs = data.TryGetProperty("expiresAt", out var ex) && ex.TryGetInt64(out var exn) ? exn : 0;
            // A six-character code is split for reading aloud, so "482913" shows as "482 913";
            // other lengths are shown unchanged.
            _code.Text = _sessionCode != null && _sessionCode.Length == 6 ? _sessionCode[..3] + " " + _sessionCode[3..] : (_sessionCode ?? "");
            // The phase must already be Waiting here, because UpdateCountdown returns early in any
            // other phase.
            SetPhase(Phase.Waiting);
            UpdateCountdown();
            _tick.Start();
            _poll.Interval = 2000;
            _poll.Start();
            TrayLog.Info("[support] session " + _sessionCode + " created");
            _ = RefreshTeamAsync();   // refresh the plan line in the background
        }
        catch (Exception e) { TrayLog.Info("[support] create failed: " + e.Message); Fail("Couldn't reach ValriDex. Check your internet connection and try again."); }
    }

    // Tray restarted around an Active session: ask the backend whether it can be reattached. If the
    // customer is still in the app we reconnect straight away (passcode comes back with "ready"); if
    // not, we drop the saved record and say so plainly — never a silent fresh link.
    private async Task ResumeAsync()
    {
        // With no saved record it goes straight back to Idle.
        var saved = SupportSessionStore.Load();
        if (saved == null) { SetPhase(Phase.Idle); return; }
        _sessionCode = saved.Code;
        try
        {
            var tok = await IdTokenAsync();
            if (tok == null) { Fail("Couldn't verify your sign-in. Sign out and back in, then try again."); return; }
            var (status, data) = await PostAsync("supportStatus", new { idToken = tok, code = saved.Code });
            // A non-200 status leaves the state null, which falls through to clearing the record
            // and "no longer available".
            string? state = status == 200 ? Str(data, "state") : null;
            if (state == "ready")
            {
                string? conn = Str(data, "connectionId"), pass = Str(data, "passcode");
                if (conn != null && pass != null)
                {
                    // Names from the server win over the saved ones; reconnect changes the status
                    // wording and the log line.
                    EnterConnected(conn, pass, Str(data, "userName") ?? saved.User, Str(data, "hostname") ?? saved.Pc, reconnect: true);
                    return;
                }
            }
            // Reached by "ended", any other state, or a "ready" reply that has no connection
            // details.
            SupportSessionStore.Clear();
            ShowEnded(state == "ended" ? "The customer ended this session." : "This session is no longer available.");
        }
        catch (Exception e) { TrayLog.Info("[support] resume failed: " + e.Message); Fail("Couldn't reach ValriDex. Check your internet connection and try again."); }
    }

    /// <summary>
    /// For example, 9 min 5.7 s left shows "9:05", because TotalMinutes 9.09 is truncated and
    /// Seconds is 5.
    /// </summary>
    private void UpdateCountdown()
    {
        if (_phase != Phase.Waiting || _expiresAtMs == 0) return;
        var left = DateTimeOffset.FromUnixTimeMilliseconds(_expiresAtMs) - DateTimeOffset.UtcNow;
        // Once time runs out, the timers stop and the panel moves to Failed.
        if (left <= TimeSpan.Zero) { StopTimers(); Fail("This link expired before your customer opened it. Start a new session."); return; }
        _status.Text = "They open the link on the PC that needs help, run the app it downloads, and you connect automatically. They'll be asked to Allow." +
                       $"\n\nLink expires in {(int)left.TotalMinutes}:{left.Seconds:00}.";
    }

    private async Task PollAsync()
    {
        // With no session code there is nothing to ask about.
        if (_polling || _sessionCode == null) return;
        // End feedback / remote end: keep polling a few minutes, but stop the chatter once nothing's pending.
        if (_phase == Phase.Ended && DateTime.UtcNow > _feedbackUntil) { _poll.Stop(); return; }
        // Idle, Starting and Failed never poll, even if a tick arrives.
        if (_phase is not (Phase.Waiting or Phase.Connected or Phase.Ended)) return;
        _polling = true;
        try
        {
            var tok = await IdTokenAsync();
            // A missing token or a non-200 status is ignored quietly, and the next tick tries
            // again.
            if (tok == null) return;
            var (status, data) = await PostAsync("supportStatus", new { idToken = tok, code = _sessionCode });
            if (status != 200) return;
            var state = Str(data, "state");

            // After the session ends, only the feedback field matters; state changes are ignored.
            if (_phase == Phase.Ended) {
                // The customer's star rating arrived (or is still pending) after we had already closed out locally.
                if (data.TryGetProperty("feedback", out var fb) && fb.ValueKind == JsonValueKind.Object && fb.TryGetProperty("rating", out var fr) && fr.TryGetInt32(out var stars)) {
                    _poll.Stop();                 // got it — nothing more to wait for
                    var fbComment = Str(fb, "comment");
                    TrayLog.Info($"[support] session {_sessionCode} rated {stars}/5");
                    // Clamped to 0–5, so 7 shows five filled stars and -1 shows none.
                    int n = Math.Max(0, Math.Min(5, stars));
                    _status.Text = _endedMessage + "\n\nCustomer feedback: " + new string('★', n) + new string('☆', 5 - n)
                                 + (string.IsNullOrWhiteSpace(fbComment) ? "" : "\n“" + fbComment + "”");
                }
                return;
            }

            if (_phase == Phase.Waiting && state == "ready")
            {
                string? connId = Str(data, "connectionId"), pass = Str(data, "passcode");
                // Connection details that aren't there yet keep the panel Waiting until a later
                // poll.
                if (string.IsNullOrEmpty(connId) || string.IsNullOrEmpty(pass)) return;
                // Only the countdown stops; EnterConnected restarts the poll at 5 s.
                _tick.Stop();
                EnterConnected(connId, pass, Str(data, "userName"), Str(data, "hostname"), reconnect: false);
            }
            else if (state == "ended")
            {
                // The record is cleared so an ended session is never offered for resume.
                StopTimers();
                SupportSessionStore.Clear();
                // "reason" wins over "endedBy"; if both are missing, "user" falls to the default
                // customer-ended message.
                string who = Str(data, "reason") ?? Str(data, "endedBy") ?? "user";
                TrayLog.Info($"[support] session {_sessionCode} ended ({who})");
                ShowEnded(who switch
                {
                    "limit" => "The session reached its time limit. Start a new session to keep helping.",
                    "tech" => "The session was ended from this app.",
                    "timeout" => "The session timed out.",
                    "reported" => "The customer reported this session and it was ended. ValriDex will review it.",
                    "suspended" => "Your team has been suspended, so this session was ended. Email support@quicksupport.example.",
                    _ => "The customer ended the session."
                });
            }
            else if (state == "expired" && _phase == Phase.Waiting)
            {
                // A server-side expiry moves to Failed only while Waiting; once Connected it is
                // ignored.
                StopTimers();
                Fail("This link expired. Start a new session.");
            }
        }
        catch (Exception e) { TrayLog.Info("[support] poll error: " + e.Message); }
        finally { _polling = false; }
    }

    /// <summary>
    /// Records the connection and the customer's names, saves the code and names for a resume,
    /// switches to Connected, polls every 5 s for an end, and raises Ready for the viewer.
    /// </summary>
    private void EnterConnected(string id, string pass, string? user, string? pc, bool reconnect)
    {
        _connId = id; _passcode = pass; _custUser = user; _custPc = pc;
        if (_sessionCode != null) SupportSessionStore.Save(new SupportSessionStore.Saved(_sessionCode, user, pc));   // survive a tray restart
        SetPhase(Phase.Connected);
        _status.Text = (reconnect ? "Reconnecting to" : "Connected to") + " " + Who(user, pc) + ". The session stays open until the customer closes the Quick Support app — if your viewer closes, click Reconnect.";
        _poll.Interval = 5000;     // keep watching that the customer hasn't ended
        _poll.Start();
        TrayLog.Info($"[support] session {_sessionCode} {(reconnect ? "resumed" : "ready")} → connecting to {id}");
        Ready?.Invoke(id, pass);
    }

    /// <summary>
    /// Reuses the stored connection ID and passcode without calling the backend; it works only in
    /// Connected.
    /// </summary>
    private void Reconnect()
    {
        if (_phase != Phase.Connected || _connId == null || _passcode == null) return;
        TrayLog.Info("[support] reconnect to " + _connId);
        _status.Text = "Reconnecting to " + Who(_custUser, _custPc) + "…";
        Ready?.Invoke(_connId, _passcode);
    }

    /// <summary>
    /// Clears the connection details but keeps _sessionCode, so the feedback poll can still query
    /// the session.
    /// </summary>
    private void ShowEnded(string message)
    {
        _connId = _passcode = null;
        SetPhase(Phase.Ended);
        _status.ForeColor = Theme.Text2;
        _endedMessage = message + " Start another session whenever you need to.";
        _ = RefreshTeamAsync();   // picks up new/renamed team members for the next code
        // The poll restarted below stops either when a rating arrives or when the three-minute
        // window set here runs out.
        _status.Text = _endedMessage;
        // keep the session open a couple of minutes so the customer can still rate the help — the poll below picks it up
        if (_sessionCode != null) { _feedbackUntil = DateTime.UtcNow.AddMinutes(3); _poll.Interval = 5000; _poll.Start(); }
    }

    /// <summary>
    /// Only Waiting tells the backend to end the session, and failures there are ignored. In every
    /// phase the panel then resets to Idle and forgets the code.
    /// </summary>
    private async Task OnCancelAsync()
    {
        if (_phase == Phase.Waiting && _sessionCode != null)
        {
            StopTimers();
            try { var tok = await IdTokenAsync(); if (tok != null) await PostAsync("supportEnd", new { idToken = tok, code = _sessionCode }); } catch { }
        }
        // Keep the saved record only while the session is Connected (still live on the backend, so a resume
        // can retry); Waiting/Ended/Failed are over — never resumable.
        if (_phase != Phase.Connected) SupportSessionStore.Clear();
        // This second StopTimers covers the phases that skipped the Waiting branch.
        StopTimers();
        _sessionCode = null; _connId = _passcode = null;
        SetPhase(Phase.Idle);
    }

    /// <summary>
    /// Public, so the host can also report sign-in failures. It stops the timers but keeps
    /// _sessionCode; PollAsync ignores Failed anyway.
    /// </summary>
    public void Fail(string message)
    {
        StopTimers();
        SetPhase(Phase.Failed);
        _status.Text = message;
    }

    private void StopTimers() { _poll.Stop(); _tick.Stop(); }

    /// <summary>
    /// The two timers aren't in Controls, so they are disposed here; the base class disposes the
    /// child controls.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing) { _poll.Dispose(); _tick.Dispose(); }
        base.Dispose(disposing);
    }
}
