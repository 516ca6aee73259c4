using System.Text.RegularExpressions;

namespace ObmeTix.Tests;

[Collection("app")]
public class SessionTests
{
    private static MainForm SignedInWithTeam(out string email)
    {
        StandIn.Fresh();
        var (e, pw) = StandIn.Account(team: true);
        email = e;
        var f = Ui.SignIn(e, pw);
        // Start becomes enabled only once the plan has loaded, not merely on sign-in.
        Ui.Until(() => Ui.Find<Button>(f, "Start support session").Enabled, "Start enabled by the plan");
        return f;
    }

    /// <summary>Start → Waiting; returns the code as the panel shows it.</summary>
    private static string StartSession(MainForm f)
    {
        Ui.Run(() => Ui.Click(Ui.Find<Button>(f, "Start support session")));
        Label? code = null;
        // The label is captured inside the condition because Until evaluates it on the UI thread.
        // The code shows as three digits, a space and three digits.
        Ui.Until(() => (code = Ui.All(f).OfType<Label>().FirstOrDefault(l => l.Visible && Regex.IsMatch(l.Text, @"^\d{3} \d{3}$"))) != null, "the session code");
        return Ui.Run(() => code!.Text);
    }

    /// <summary>
    /// With no log file yet there have been no launches.
    /// </summary>
    private static string[] Launches() => File.Exists(StandIn.ViewerLog) ? File.ReadAllLines(StandIn.ViewerLog) : new string[0];

    /// <summary>
    /// The customer opens the session (by its link, else by its code); waits for Connected and
    /// checks what the viewer was launched with.
    /// </summary>
    private static string Connect(MainForm f, string? code = null, string? link = null)
    {
        // The customer side sends the code without the space, so "123 456" is posted as "123456".
        code = (code ?? StartSession(f)).Replace(" ", "");
        var (st, opened) = StandIn.Post("control/customer/open", link != null ? new { link, user = "Ann", pc = "PC-7" } : (object)new { code, user = "Ann", pc = "PC-7" });
        Assert.Equal(200, st);
        Ui.Until(() => Ui.Says(f, "Connected to Ann on PC-7"), "Connected");
        Ui.Until(() => Launches().Length == 1, "the viewer launch");
        Assert.StartsWith($"args=--connectid {opened.GetProperty("connectionId").GetString()}\tpasscode={opened.GetProperty("passcode").GetString()}\trefresh=", Launches()[0]);
        // A refresh value must be present, not just the key.
        Assert.False(Launches()[0].EndsWith("refresh="));
        return code;
    }

    [Fact]
    public void Session_shows_link_and_code_then_connects_and_launches_the_viewer()
    {
        var f = SignedInWithTeam(out _);
        try
        {
            var code = StartSession(f);
            Ui.Until(() => Ui.All(f).OfType<Label>().Any(l => l.Visible && Regex.IsMatch(l.Text, @"Link expires in \d+:\d\d\.")), "the countdown");
            var link = Ui.Run(() => Ui.All(f).OfType<TextBox>().Single(t => t.ReadOnly).Text);
            Assert.StartsWith(StandIn.Base + "/j/", link);
            Ui.Run(() =>
            {
                Ui.Click(Ui.Find<Button>(f, "Copy link"));
                Assert.Equal(link, Clipboard.GetText());
                Ui.Click(Ui.Find<Button>(f, "Copy code"));
                Assert.Equal(code.Replace(" ", ""), Clipboard.GetText());
            });
            Connect(f, code, link);
        }
        finally { Ui.Close(f); }
    }

    [Fact]
    public void Reconnect_relaunches_the_same_id_and_Done_returns_to_start()
    {
        var f = SignedInWithTeam(out _);
        try
        {
            Connect(f);
            Ui.Run(() => Ui.Click(Ui.Find<Button>(f, "Reconnect")));
            Ui.Until(() => Launches().Length == 2, "the second launch");
            // An identical log line means Reconnect relaunched with the same connect id, passcode
            // and refresh.
            Assert.Equal(Launches()[0], Launches()[1]);
            Ui.Run(() => Ui.Click(Ui.Find<Button>(f, "Done")));
            Ui.Until(() => Ui.Find<Button>(f, "Start support session").Visible, "the start view");
        }
        finally { Ui.Close(f); }
    }

    [Fact]
    public void Customer_end_shows_its_reason_and_then_the_rating()
    {
        var f = SignedInWithTeam(out _);
        try
        {
            var code = Connect(f);
            StandIn.Post("control/customer/end", new { code, reason = "limit" });
            Ui.Until(() => Ui.Says(f, "The session reached its time limit."), "the ended view");
            StandIn.Post("control/customer/rate", new { code, rating = 4, comment = "Quick fix" });
            Ui.Until(() => Ui.Says(f, "★★★★☆") && Ui.Says(f, "“Quick fix”"), "the rating");
        }
        finally { Ui.Close(f); }
    }

    [Fact]
    public void Cancel_ends_the_waiting_session_and_an_expired_link_fails()
    {
        var f = SignedInWithTeam(out _);
        try
        {
            var code = StartSession(f).Replace(" ", "");
            Ui.Run(() => Ui.Click(Ui.Find<Button>(f, "Cancel session")));
            Ui.Until(() => Ui.Find<Button>(f, "Start support session").Visible, "the start view");
            // The start view comes back only after supportEnd has answered.
            Assert.Equal(410, StandIn.Post("control/customer/open", new { code, user = "Ann", pc = "PC-7" }).Status);

            var second = StartSession(f).Replace(" ", "");
            // The backend expires the code at once, so the panel shows the expiry without waiting
            // for the countdown.
            StandIn.Post("test/expire", new { code = second });
            Ui.Until(() => Ui.Says(f, "This link expired"), "the expired message");
        }
        finally { Ui.Close(f); }
    }

    [Fact]
    public void Restart_while_connected_offers_resume_until_the_session_ends()
    {
        const string resume = "↺  Resume session with Ann on PC-7";
        var f = SignedInWithTeam(out _);
        string code;
        // This form is closed while still Connected; the next start must find the session saved on
        // disk.
        try { code = Connect(f); }
        finally { Ui.Close(f); }

        var again = Ui.Open();
        try
        {
            Ui.Until(() => Ui.Find<Button>(again, resume).Visible, "the resume offer");
            Ui.Run(() => Ui.Click(Ui.Find<Button>(again, resume)));
            Ui.Until(() => Ui.Says(again, "Reconnecting to Ann on PC-7") && Launches().Length == 2, "the reattached session");
        }
        finally { Ui.Close(again); }

        StandIn.Post("control/customer/end", new { code, reason = "user" });
        var late = Ui.Open();
        try
        {
            // The resume offer still appears after the customer ended the session; only clicking
            // it shows that the session has ended.
            Ui.Until(() => Ui.Find<Button>(late, resume).Visible, "the resume offer");
            Ui.Run(() => Ui.Click(Ui.Find<Button>(late, resume)));
            Ui.Until(() => Ui.Says(late, "The customer ended this session."), "the ended session");
        }
        finally { Ui.Close(late); }
    }

    [Fact]
    public void Plan_line_shows_trial_paid_and_inactive_plans()
    {
        var f = SignedInWithTeam(out var email);
        Ui.Until(() => Ui.All(f).OfType<Label>().Any(l => l.Visible && Regex.IsMatch(l.Text, @"Free trial: \d+ of \d+ sessions left, \d+ days? left")), "the trial line");
        Ui.Close(f);

        // The plan is changed on the backend, so a new start is needed to show it. A sessionMaxMin
        // of 120 shows as "2 h".
        StandIn.Post("test/plan", new { email, kind = "team", seats = 3, sessionMaxMin = 120 });
        var paid = Ui.Open();
        Ui.Until(() => Ui.Says(paid, "3 technician seats · sessions up to 2 h"), "the paid line");
        Ui.Close(paid);

        StandIn.Post("test/plan", new { email, reason = "Your plan's payment failed." });
        var lapsed = Ui.Open();
        try
        {
            Ui.Until(() => Ui.Says(lapsed, "Your plan's payment failed."), "the inactive line");
            Ui.Run(() =>
            {
                // An inactive plan is shown in red and blocks starting sessions.
                Assert.Equal(IxbeNex.Theme.Red, Ui.All(lapsed).OfType<Label>().First(l => l.Text.Contains("payment failed")).ForeColor);
                Assert.False(Ui.Find<Button>(lapsed, "Start support session").Enabled);
            });
        }
        finally { Ui.Close(lapsed); }
    }
}
