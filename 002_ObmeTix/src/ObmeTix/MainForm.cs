/*
 * Drives one window through account sign-in or creation, email verification, a team-membership
 * check and the support session, then starts an external viewer process with the session's id and
 * passcode. Each view is a docked panel built once in the constructor, and ShowView makes exactly
 * one of them visible and refreshes the header. The shared AccountAuth instance carries the
 * refresh token and email addresses from the sign-in calls to the session panel and the viewer
 * launch. Every successful path (restored account, password, Google, verified email) ends in
 * EnterSignedInAsync, which checks team membership before leaving the session view up. Session
 * panel events are marshalled onto the UI thread with BeginInvoke.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using IxbeNex;

namespace ObmeTix;

// One window, four views swapped in place:
//   sign-in / create  →  email verification  →  support session  (or  no-team notice)
internal sealed class MainForm : Form
{
    /// <summary>
    /// Holds the account state (RefreshToken, Email, PendingEmail) that every view reads, so all
    /// sign-in paths and the session panel share one instance.
    /// </summary>
    private readonly AccountAuth _auth = new();
    /// <summary>
    /// False means the form signs in; true means it creates an account. Only the toggle link flips
    /// it, and SubmitAsync reads it to pick the call.
    /// </summary>
    private bool _createMode;
    /// <summary>
    /// Holds the source of the Google sign-in still waiting, so a later click can cancel it. It is
    /// null when no attempt is pending.
    /// </summary>
    private CancellationTokenSource? _googleCts;

    private readonly Panel _header = new(), _signInView = new(), _verifyView = new(), _noTeamView = new();
    private readonly SupportSessionPanel _support = new();

    // header
    private readonly Label _brand = new(), _who = new();
    private readonly LinkLabel _signOut = new();

    // sign-in
    private readonly Label _siTitle = new(), _or = new(), _emailLabel = new(), _pwLabel = new();
    private readonly Button _google = new();
    private readonly TextBox _email = new(), _password = new();
    private readonly Button _submit = new();
    private readonly LinkLabel _toggleMode = new(), _forgot = new();
    private readonly Label _siMsg = new();

    // verification
    private readonly Label _vTitle = new(), _vText = new(), _vMsg = new();
    private readonly Button _vCheck = new(), _vResend = new();

    // no team
    private readonly Label _ntTitle = new(), _ntText = new(), _ntMsg = new();
    private readonly Button _ntConsole = new(), _ntRetry = new();

    public MainForm()
    {
        Text = "ValriDex Quick Support";
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96, 96);
        ClientSize = new Size(460, 600);
        MinimumSize = new Size(440, 560);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Theme.Bg;
        ForeColor = Theme.Text;
        Font = new Font("Segoe UI", 9.5F);
        try
        {
            using var s = typeof(MainForm).Assembly.GetManifestResourceStream("evsarix_logo.ico");
            if (s != null) Icon = new Icon(s);
        }
        catch { /* cosmetic */ }

        BuildHeader();
        BuildSignIn();
        BuildVerify();
        BuildNoTeam();

        _support.Dock = DockStyle.Fill;
        // Starting a session needs the refresh token. If it is missing, for example after
        // sign-out, the panel shows a failure and no request is made.
        _support.StartRequested += () =>
        {
            if (string.IsNullOrEmpty(_auth.RefreshToken))
            {
                _support.Fail("Sign in again to start a session.");
                return;
            }
            _support.Begin(_auth.RefreshToken);
        };
        // BeginInvoke queues the viewer launch onto the form's UI thread, so it runs there
        // whichever thread raises Ready.
        _support.Ready += (id, pass) => BeginInvoke(() => LaunchViewer(id, pass));
        // When membership is lost, the no-team notice replaces whatever is shown. When it is
        // regained, the view returns to the session only if the notice was up, so the sign-in or
        // verify views are never disturbed.
        _support.MembershipChanged += member => BeginInvoke(() =>
        {
            if (!member) ShowView(_noTeamView);
            else if (_noTeamView.Visible) ShowView(_support);
        });
        // The Fill views are added before the Top-docked header because WinForms docks the
        // last-added control first. The header therefore takes its strip and the views fill the
        // space below it.
        Controls.Add(_support);
        Controls.Add(_signInView);
        Controls.Add(_verifyView);
        Controls.Add(_noTeamView);
        Controls.Add(_header);

        // Hide every view until the saved account has been restored — that can wait on the network.
        ShowView(null!);
        // Startup waits for Shown, so the empty window is already on screen while RestoreAsync may
        // wait on the network.
        Shown += async (_, _) => await StartupAsync();
    }

    private async Task StartupAsync()
    {
        TrayLog.Info($"---- ValriDex Quick Support {Application.ProductVersion} started ----");
        // A restored account skips sign-in entirely. Any failure to restore falls back to the
        // sign-in view.
        if (await _auth.RestoreAsync()) await EnterSignedInAsync();
        else ShowView(_signInView);
    }

    /// <summary>
    /// Passing a control that is none of the four views, as the constructor does with null, hides
    /// all of them and clears the header.
    /// </summary>
    private void ShowView(Control view)
    {
        foreach (Control c in new Control[] { _signInView, _verifyView, _noTeamView, _support }) c.Visible = ReferenceEquals(c, view);
        // Only the session and no-team views count as signed in. Only then does the header show
        // the email and the sign-out link.
        var signedIn = ReferenceEquals(view, _support) || ReferenceEquals(view, _noTeamView);
        _who.Text = signedIn ? _auth.Email ?? "" : "";
        _signOut.Visible = signedIn;
        // The header is laid out again because the email text and the link's visibility both
        // change where _who sits.
        LayoutHeader();
    }

    /// <summary>
    /// The session view is shown before the network check. A true result leaves it up, false swaps
    /// in the no-team notice, and null (unreachable) keeps it with an error message.
    /// </summary>
    private async Task EnterSignedInAsync()
    {
        ShowView(_support);
        var member = await _support.CheckTeamAsync(_auth.RefreshToken!);
        if (member == false) ShowView(_noTeamView);
        else if (member == null) _support.Fail("Couldn't reach ValriDex. Check your internet connection, then click Start again.");
    }

    // Mono's WinForms has no Control.LogicalToDeviceUnits; this scales as net48's does, by the DPI
    // the session panel reads.
    private new int LogicalToDeviceUnits(int value) => (int)Math.Round(value * SupportSessionPanel.DeviceDpi / 96.0);

    // ---------------------------------------------------------------- header

    private void BuildHeader()
    {
        _header.Dock = DockStyle.Top;
        _header.Height = 52;
        _header.BackColor = Theme.Panel;
        _brand.Text = "ValriDex  Quick Support";
        _brand.Font = new Font("Segoe UI Semibold", 12F, FontStyle.Bold);
        _brand.ForeColor = Theme.Text;
        _brand.AutoSize = true;
        _who.ForeColor = Theme.Muted;
        _who.AutoSize = true;
        _signOut.Text = "Sign out";
        _signOut.AutoSize = true;
        _signOut.LinkColor = _signOut.ActiveLinkColor = Theme.Accent2;
        _signOut.LinkClicked += (_, _) => { _auth.SignOut(); TrayLog.Info("[auth] signed out"); ShowView(_signInView); };
        _header.Controls.AddRange(new Control[] { _brand, _who, _signOut });
        _header.Resize += (_, _) => LayoutHeader();
    }

    private void LayoutHeader()
    {
        // For example, at 144 DPI the 16-unit pad becomes round(16 × 144 / 96) = 24 pixels.
        var pad = LogicalToDeviceUnits(16);
        _brand.Location = new Point(pad, (_header.Height - _brand.Height) / 2);
        _signOut.Location = new Point(_header.Width - pad - _signOut.Width, (_header.Height - _signOut.Height) / 2);
        // _who is right-aligned 10 units left of the sign-out link. When the link is hidden, it
        // lines up against the right padding instead.
        _who.Location = new Point((_signOut.Visible ? _signOut.Left : _header.Width - pad) - LogicalToDeviceUnits(10) - _who.Width, (_header.Height - _who.Height) / 2);
    }

    // --------------------------------------------------------------- sign in

    private void BuildSignIn()
    {
        var v = _signInView;
        v.Dock = DockStyle.Fill;
        v.BackColor = Theme.Bg;
        v.Padding = new Padding(28, 24, 28, 16);

        _siTitle.Text = "Sign in with your ValriDex account";
        _siTitle.Font = new Font("Segoe UI Semibold", 13F, FontStyle.Bold);
        _siTitle.AutoSize = true;

        Style(_google, "Continue with Google", false);
        _google.Click += async (_, _) => await GoogleAsync();

        _or.Text = "or";
        _or.ForeColor = Theme.Muted;
        _or.AutoSize = true;

        _emailLabel.Text = "Email";
        _pwLabel.Text = "Password";
        foreach (var l in new Label[] { _emailLabel, _pwLabel }) { l.AutoSize = true; l.ForeColor = Theme.Text2; }
        foreach (var t in new TextBox[] { _email, _password })
        {
            t.BackColor = Theme.Panel2;
            t.ForeColor = Theme.Text;
            t.BorderStyle = BorderStyle.FixedSingle;
            t.Font = new Font("Segoe UI", 10.5F);
        }
        _password.UseSystemPasswordChar = true;
        _password.KeyDown += async (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await SubmitAsync(); } };

        Style(_submit, "Sign in", true);
        _submit.Click += async (_, _) => await SubmitAsync();

        _toggleMode.Text = "Create a ValriDex account";
        _forgot.Text = "Forgot password?";
        foreach (var l in new LinkLabel[] { _toggleMode, _forgot })
        {
            l.AutoSize = true;
            l.LinkColor = l.ActiveLinkColor = Theme.Accent2;
        }
        _toggleMode.LinkClicked += (_, _) =>
        {
            // Flipping the mode rewrites the title, button and link texts and hides the reset link
            // when creating an account. The old message is cleared and the view laid out again,
            // because the widths of the auto-sized labels change.
            _createMode = !_createMode;
            _siTitle.Text = _createMode ? "Create your ValriDex account" : "Sign in with your ValriDex account";
            _submit.Text = _createMode ? "Create account" : "Sign in";
            _toggleMode.Text = _createMode ? "I already have an account" : "Create a ValriDex account";
            _forgot.Visible = !_createMode;
            SetMsg(_siMsg, "", false);
            LayoutSignIn();
        };
        _forgot.LinkClicked += async (_, _) =>
        {
            // A reset needs an address, so an empty box stops here with a hint. A null result from
            // SendPasswordResetAsync means the link was sent; any other string is shown as the
            // error.
            if (string.IsNullOrWhiteSpace(_email.Text)) { SetMsg(_siMsg, "Enter your email first, then click Forgot password.", true); return; }
            var err = await _auth.SendPasswordResetAsync(_email.Text.Trim());
            SetMsg(_siMsg, err ?? "We sent a password reset link to your email.", err != null);
        };
        _siMsg.AutoSize = false;

        v.Controls.AddRange(new Control[]
        {
            _siTitle, _google, _or, _emailLabel, _email, _pwLabel, _password,
            _submit, _toggleMode, _forgot, _siMsg,
        });
        v.Resize += (_, _) => LayoutSignIn();
    }

    /// <summary>
    /// Stacks the controls top to bottom with y as a running cursor. Buttons are h tall and span
    /// the full inner width; the label-to-box spacing is a fixed 4 pixels and is not scaled. At 96
    /// DPI gap is 10 and h is 38, so the Google button starts 20 pixels below the title.
    /// </summary>
    private void LayoutSignIn()
    {
        var l = _signInView.Padding.Left;
        var w = _signInView.ClientSize.Width - _signInView.Padding.Horizontal;
        var y = _signInView.Padding.Top;
        var gap = LogicalToDeviceUnits(10);
        var h = LogicalToDeviceUnits(38);

        _siTitle.Location = new Point(l, y);
        y = _siTitle.Bottom + gap * 2;
        _google.SetBounds(l, y, w, h);
        y = _google.Bottom + gap;
        _or.Location = new Point(l + (w - _or.Width) / 2, y);
        y = _or.Bottom + gap;
        _emailLabel.Location = new Point(l, y);
        y = _emailLabel.Bottom + 4;
        _email.SetBounds(l, y, w, _email.Height);
        y = _email.Bottom + gap;
        _pwLabel.Location = new Point(l, y);
        y = _pwLabel.Bottom + 4;
        _password.SetBounds(l, y, w, _password.Height);
        y = _password.Bottom + gap * 2;
        _submit.SetBounds(l, y, w, h);
        y = _submit.Bottom + gap;
        _toggleMode.Location = new Point(l, y);
        // The reset link is right-aligned on the same row as the mode toggle. Both rows advance
        // from the toggle's bottom.
        _forgot.Location = new Point(l + w - _forgot.Width, y);
        y = _toggleMode.Bottom + gap;
        // The message label has a fixed height of 60 units and AutoSize off, so long errors wrap
        // inside it instead of growing.
        _siMsg.SetBounds(l, y, w, LogicalToDeviceUnits(60));
    }

    private async Task SubmitAsync()
    {
        // The email is trimmed but the password is sent exactly as typed. Either one being empty
        // stops before any network call.
        var email = _email.Text.Trim();
        if (email.Length == 0 || _password.Text.Length == 0)
        {
            SetMsg(_siMsg, "Enter your email and password.", true);
            return;
        }
        // Disabling the button stops a second submit during the await. The finally block
        // re-enables it even if the call throws.
        _submit.Enabled = false;
        SetMsg(_siMsg, _createMode ? "Creating your account…" : "Signing in…", false);
        try
        {
            var r = _createMode
                ? await _auth.CreateAccountAsync(email, _password.Text)
                : await _auth.SignInWithPasswordAsync(email, _password.Text);
            if (r.Ok)
            {
                // The typed password is cleared only after a successful result.
                _password.Text = "";
                SetMsg(_siMsg, "", false);
                await EnterSignedInAsync();
            }
            else if (r.NeedsVerification)
            {
                ShowVerify();
            }
            else
            {
                SetMsg(_siMsg, r.Error ?? "Sign-in failed.", true);
            }
        }
        finally
        {
            _submit.Enabled = true;
        }
    }

    private async Task GoogleAsync()
    {
        // A second click cancels the previous wait.
        _googleCts?.Cancel();
        // Each attempt gets its own source that cancels itself after three minutes.
        var cts = new CancellationTokenSource(TimeSpan.FromMinutes(3));
        _googleCts = cts;
        _google.Text = "Continue in your browser…";
        SetMsg(_siMsg, "Finish signing in to Google in the browser window that opened.", false);
        try
        {
            var r = await _auth.SignInWithGoogleAsync(cts.Token);
            // A cancelled attempt that did not succeed returns without a message. This covers both
            // a newer click replacing it and the three-minute timeout.
            if (cts.IsCancellationRequested && !r.Ok) return;
            if (r.Ok) { SetMsg(_siMsg, "", false); await EnterSignedInAsync(); }
            else SetMsg(_siMsg, r.Error ?? "Google sign-in failed.", true);
        }
        finally
        {
            // The field is cleared only if it still holds this attempt's source. A newer click may
            // already have stored its own.
            if (ReferenceEquals(_googleCts, cts)) _googleCts = null;
            // Its timer is released now that this attempt has ended; a newer click holds its own.
            cts.Dispose();
            _google.Text = "Continue with Google";
        }
    }

    // ------------------------------------------------------------ verification

    private void BuildVerify()
    {
        var v = _verifyView;
        v.Dock = DockStyle.Fill;
        v.BackColor = Theme.Bg;
        v.Padding = new Padding(28, 24, 28, 16);

        _vTitle.Text = "Verify your email";
        _vTitle.Font = new Font("Segoe UI Semibold", 13F, FontStyle.Bold);
        _vTitle.AutoSize = true;
        _vText.AutoSize = false;
        _vText.ForeColor = Theme.Text2;
        Style(_vCheck, "I've verified", true);
        Style(_vResend, "Send again", false);
        // A successful check goes through the same signed-in path as a password sign-in. A failure
        // with no error text clears the message.
        _vCheck.Click += async (_, _) =>
        {
            var r = await _auth.CheckVerifiedAsync();
            if (r.Ok) await EnterSignedInAsync();
            else SetMsg(_vMsg, r.Error ?? "", true);
        };
        _vResend.Click += async (_, _) =>
        {
            var err = await _auth.SendVerificationAsync();
            // A null result from SendVerificationAsync means the mail went out; any other string
            // is the error, shown in red.
            SetMsg(_vMsg, err ?? "Sent. Check your inbox (and spam folder).", err != null);
        };
        _vMsg.AutoSize = false;
        v.Controls.AddRange(new Control[] { _vTitle, _vText, _vCheck, _vResend, _vMsg });
        // Lays out the title, a 64-unit text block, two fixed-width buttons side by side and a
        // 48-unit message line, separated by 12-unit gaps.
        v.Resize += (_, _) =>
        {
            var l = v.Padding.Left;
            var w = v.ClientSize.Width - v.Padding.Horizontal;
            var y = v.Padding.Top;
            var gap = LogicalToDeviceUnits(12);
            _vTitle.Location = new Point(l, y);
            y = _vTitle.Bottom + gap;
            _vText.SetBounds(l, y, w, LogicalToDeviceUnits(64));
            y = _vText.Bottom + gap;
            _vCheck.SetBounds(l, y, LogicalToDeviceUnits(140), LogicalToDeviceUnits(36));
            _vResend.SetBounds(_vCheck.Right + gap, y, LogicalToDeviceUnits(120), LogicalToDeviceUnits(36));
            y = _vCheck.Bottom + gap;
            _vMsg.SetBounds(l, y, w, LogicalToDeviceUnits(48));
        };
    }

    private void ShowVerify()
    {
        // The text is rebuilt each time so it names the address currently waiting for
        // verification.
        _vText.Text = $"We sent a verification link to {_auth.PendingEmail}. Open it, then come back and click \"I've verified\".";
        SetMsg(_vMsg, "", false);
        ShowView(_verifyView);
    }

    // --------------------------------------------------------------- no team

    private void BuildNoTeam()
    {
        var v = _noTeamView;
        v.Dock = DockStyle.Fill;
        v.BackColor = Theme.Bg;
        v.Padding = new Padding(28, 24, 28, 16);

        _ntTitle.Text = "Set up your support team";
        _ntTitle.Font = new Font("Segoe UI Semibold", 13F, FontStyle.Bold);
        _ntTitle.AutoSize = true;
        _ntText.AutoSize = false;
        _ntText.ForeColor = Theme.Text2;
        _ntText.Text =
            "This account isn't in a Quick Support team yet.\n\n" +
            "• Admins: create your team in the Quick Support console. New teams start with a free trial.\n" +
            "• Technicians: ask your admin for an invite link and accept it with this account.";
        Style(_ntConsole, "Open the console", true);
        Style(_ntRetry, "Check again", false);
        _ntConsole.Click += (_, _) => OpenUrl(SupportSessionPanel.ConsoleUrl);
        _ntRetry.Click += async (_, _) =>
        {
            SetMsg(_ntMsg, "Checking…", false);
            // A null token is passed as an empty string. True returns to the session; null means
            // the check could not be made and is reported apart from a plain "not in a team".
            var member = await _support.CheckTeamAsync(_auth.RefreshToken ?? "");
            if (member == true) { SetMsg(_ntMsg, "", false); ShowView(_support); }
            else SetMsg(_ntMsg, member == null ? "Couldn't reach ValriDex. Check your internet connection." : "Still not in a team.", true);
        };
        _ntMsg.AutoSize = false;
        v.Controls.AddRange(new Control[] { _ntTitle, _ntText, _ntConsole, _ntRetry, _ntMsg });
        v.Resize += (_, _) =>
        {
            var l = v.Padding.Left;
            var w = v.ClientSize.Width - v.Padding.Horizontal;
            var y = v.Padding.Top;
            var gap = LogicalToDeviceUnits(12);
            _ntTitle.Location = new Point(l, y);
            y = _ntTitle.Bottom + gap;
            _ntText.SetBounds(l, y, w, LogicalToDeviceUnits(120));
            y = _ntText.Bottom + gap;
            _ntConsole.SetBounds(l, y, LogicalToDeviceUnits(160), LogicalToDeviceUnits(36));
            _ntRetry.SetBounds(_ntConsole.Right + gap, y, LogicalToDeviceUnits(120), LogicalToDeviceUnits(36));
            y = _ntConsole.Bottom + gap;
            _ntMsg.SetBounds(l, y, w, LogicalToDeviceUnits(40));
        };
    }

    // ---------------------------------------------------------------- viewer

    private static string ViewerPath()
    {
        // An environment variable overrides the path and is returned without an existence check.
        // Otherwise the executable beside the app is preferred, then the same name under a Viewer
        // subfolder. LaunchViewer reports whichever path is missing.
        var env = Environment.GetEnvironmentVariable("EVSARIX_QS_VIEWER");
        if (!string.IsNullOrEmpty(env)) return env;
        var beside = Path.Combine(AppContext.BaseDirectory, "LorveLor.exe");
        return File.Exists(beside) ? beside : Path.Combine(AppContext.BaseDirectory, "Viewer", "LorveLor.exe");
    }

    private void LaunchViewer(string id, string pass)
    {
        var path = ViewerPath();
        if (!File.Exists(path))
        {
            TrayLog.Info($"[viewer] not found at {path}");
            _support.Fail("The viewer is missing. Reinstall ValriDex Quick Support.");
            return;
        }
        try
        {
            // The quoting regex matches each run of backslashes followed by a quote or by the end
            // of the id. For example, a\"b becomes a\\\"b, and an id ending in x\ becomes x\\, so
            // the closing quote added afterwards is not escaped.
            var psi = new ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = false, // needed to hand the passcode over in the environment
                WorkingDirectory = Path.GetDirectoryName(path) ?? "",
            };
            // net48 has no ArgumentList, so the id is quoted by the Windows command-line rules
            // (backslashes before a quote doubled, the quote escaped): an id containing spaces or
            // quotes stays a single argument.
            psi.Arguments = "--connectid \"" + Regex.Replace(id, @"(\\*)(""|$)", m => m.Groups[1].Value + m.Groups[0].Value.Replace("\"", "\\\"")) + "\"";
            // The passcode goes only in the child's environment, not on its command line. The
            // refresh token is added only when there is one.
            psi.EnvironmentVariables["EVSARIX_CONN_PASSCODE"] = pass;
            if (!string.IsNullOrEmpty(_auth.RefreshToken))
                psi.EnvironmentVariables["EVSARIX_ACCOUNT_REFRESH_TOKEN"] = _auth.RefreshToken!;
            // The viewer runs on its own; only our handle to it is released.
            Process.Start(psi)?.Dispose();
            TrayLog.Info($"[viewer] launched for {id}");
        }
        catch (Exception ex)
        {
            TrayLog.Info($"[viewer] launch failed: {ex.Message}");
            _support.Fail("Couldn't open the viewer: " + ex.Message);
        }
    }

    private static void OpenUrl(string url)
    {
        // Opening the console is a convenience, so a missing browser or shell failure is ignored
        // and nothing is shown. Mono's shell-execute of a URL fails on Linux even where xdg-open
        // is installed, so the opener is then started by name.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { try { Process.Start("xdg-open", "\"" + url + "\""); } catch { } }
    }

    /// <summary>
    /// Errors are shown in red and status text in the muted color. Passing an empty string with
    /// false is how views clear their message line.
    /// </summary>
    private static void SetMsg(Label l, string text, bool bad)
    {
        l.Text = text;
        l.ForeColor = bad ? Theme.Red : Theme.Muted;
    }

    /// <summary>
    /// Primary buttons are accent-filled with white text and no border. Secondary ones use the
    /// panel color with a one-pixel border.
    /// </summary>
    private static void Style(Button b, string text, bool primary)
    {
        b.Text = text;
        b.FlatStyle = FlatStyle.Flat;
        b.Cursor = Cursors.Hand;
        b.BackColor = primary ? Theme.Accent : Theme.Panel2;
        b.ForeColor = primary ? Color.White : Theme.Text;
        b.FlatAppearance.BorderSize = primary ? 0 : 1;
        b.FlatAppearance.BorderColor = Theme.Border;
        b.Font = new Font("Segoe UI Semibold", 10F, FontStyle.Bold);
    }
}
