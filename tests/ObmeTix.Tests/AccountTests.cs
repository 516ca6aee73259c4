namespace ObmeTix.Tests;

/// <summary>
/// Tests in one collection run one after another, never in parallel.
/// </summary>
[Collection("app")]
public class AccountTests
{
    private static string AccountFile => Path.Combine(StandIn.DataDir, "account.dat");

    [Fact]
    public void Start_restores_the_saved_sign_in_until_its_token_is_revoked()
    {
        StandIn.Fresh();
        var (email, pw) = StandIn.Account();
        // Signing in writes the account file. The window is then closed.
        Ui.Close(Ui.SignIn(email, pw));
        Assert.True(File.Exists(AccountFile));

        // A new window restores the sign-in from account.dat without a password.
        var again = Ui.Open();
        Ui.Until(() => Ui.SignedIn(again) && Ui.Says(again, email), "restored sign-in");
        Ui.Close(again);

        // Revoked on the server, the saved sign-in no longer restores, and the next start shows
        // the sign-in view.
        StandIn.Post("control/revoke", new { email });
        var revoked = Ui.Open();
        Ui.Until(() => Ui.SignInView(revoked), "sign-in after revocation");
        Ui.Close(revoked);
    }

    [Fact]
    public void Password_sign_in_refuses_empty_fields_and_wrong_password()
    {
        StandIn.Fresh();
        var (email, pw) = StandIn.Account();
        var f = Ui.Open();
        try
        {
            Ui.Until(() => Ui.SignInView(f), "the sign-in view");
            // Refused synchronously, in the click itself: no request was awaited.
            Ui.Run(() => { Ui.Click(Ui.Find<Button>(f, "Sign in")); Assert.True(Ui.Says(f, "Enter your email and password.")); });
            // A wrong password needs a round trip to the server, so the message is waited for.
            Ui.Run(() => { Ui.Fill(f, email, "wrong-one"); Ui.Click(Ui.Find<Button>(f, "Sign in")); });
            Ui.Until(() => Ui.Says(f, "Wrong email or password."), "the wrong-password message");
            Ui.Run(() => { Ui.Fill(f, email, pw); Ui.Click(Ui.Find<Button>(f, "Sign in")); });
            Ui.Until(() => Ui.SignedIn(f) && Ui.Says(f, email), "signed in");
        }
        finally { Ui.Close(f); }
    }

    [Fact]
    public void New_account_signs_in_only_after_its_address_is_verified()
    {
        StandIn.Fresh();
        var email = StandIn.NewEmail();
        var f = Ui.Open();
        try
        {
            Ui.Until(() => Ui.SignInView(f), "the sign-in view");
            Ui.Run(() => Ui.Click(Ui.Find<LinkLabel>(f, "Create a ValriDex account")));
            Ui.Run(() => { Ui.Fill(f, email, "secret1"); Ui.Click(Ui.Find<Button>(f, "Create account")); });
            Ui.Until(() => Ui.Find<Label>(f, "Verify your email").Visible && Ui.Says(f, "We sent a verification link to " + email), "the verification view");

            // Before the link is opened, the check fails.
            Ui.Run(() => Ui.Click(Ui.Find<Button>(f, "I've verified")));
            Ui.Until(() => Ui.Says(f, "Not verified yet."), "not verified yet");
            Ui.Run(() => Ui.Click(Ui.Find<Button>(f, "Send again")));
            Ui.Until(() => Ui.Says(f, "Sent. Check your inbox"), "sent again");
            var links = StandIn.Outbox(email);
            // Two mails: the one from sign-up and the resend.
            Assert.Equal(2, links.Length);

            // The second space-separated field of the mail is the link. Fetching it stands in for
            // the user clicking it.
            StandIn.Get(links.Last().Split(' ')[1]);
            Ui.Run(() => Ui.Click(Ui.Find<Button>(f, "I've verified")));
            Ui.Until(() => Ui.SignedIn(f), "signed in after the link");
        }
        finally { Ui.Close(f); }
    }

    [Fact]
    public void Forgot_password_needs_an_email_then_mails_a_reset_link()
    {
        StandIn.Fresh();
        var (email, _) = StandIn.Account();
        var f = Ui.Open();
        try
        {
            Ui.Until(() => Ui.SignInView(f), "the sign-in view");
            var forgot = Ui.Run(() => Ui.Find<LinkLabel>(f, "Forgot password?"));
            // With no email entered, the refusal happens within the click.
            Ui.Run(() => { Ui.Click(forgot); Assert.True(Ui.Says(f, "Enter your email first")); });
            // A reset needs only the email. The password may stay empty.
            Ui.Run(() => { Ui.Fill(f, email, ""); Ui.Click(forgot); });
            Ui.Until(() => Ui.Says(f, "We sent a password reset link to your email."), "the reset message");
            Assert.Contains(StandIn.Outbox(email), m => m.Contains("reset"));
        }
        finally { Ui.Close(f); }
    }

    [Fact]
    public void Continue_with_Google_signs_in_through_the_browser_and_loopback()
    {
        StandIn.Fresh();
        var email = StandIn.NewEmail();
        var f = Ui.Open();
        try
        {
            Ui.Until(() => Ui.SignInView(f), "the sign-in view");
            Ui.Run(() => Ui.Click(Ui.Find<Button>(f, "Continue with Google")));
            // The app's request to open a browser is recorded in OpenedLog. Exactly one URL is
            // expected.
            Ui.Until(() => File.Exists(StandIn.OpenedLog), "the browser to be opened");
            var url = File.ReadAllLines(StandIn.OpenedLog).Single();
            Assert.StartsWith(StandIn.Base + "/google/auth?", url);
            // What the browser does once the user picks an account: the page redirects to the loopback.
            StandIn.Get(url + "&email=" + Uri.EscapeDataString(email));
            Ui.Until(() => Ui.SignedIn(f) && Ui.Says(f, email), "signed in with Google");
        }
        finally { Ui.Close(f); }
    }

    [Fact]
    public void Sign_out_forgets_the_account_on_this_machine()
    {
        StandIn.Fresh();
        var (email, pw) = StandIn.Account();
        var f = Ui.SignIn(email, pw);
        try
        {
            Ui.Run(() => Ui.Click(Ui.Find<LinkLabel>(f, "Sign out")));
            Ui.Until(() => Ui.SignInView(f), "the sign-in view");
            // Signing out deletes the saved account file.
            Assert.False(File.Exists(AccountFile));
        }
        finally { Ui.Close(f); }
    }

    [Fact]
    public void Team_check_shows_the_no_team_view_until_a_team_is_made()
    {
        StandIn.Fresh();
        var (email, pw) = StandIn.Account();
        var f = Ui.SignIn(email, pw);
        try
        {
            Ui.Until(() => Ui.Find<Label>(f, "Set up your support team").Visible, "the no-team view");
            Ui.Run(() => Ui.Click(Ui.Find<Button>(f, "Open the console")));
            Ui.Until(() => File.Exists(StandIn.OpenedLog) && File.ReadAllText(StandIn.OpenedLog).Contains("https://quicksupport.example/console/"), "the console");

            // The team is created on the server. "Check again" has to pick it up without a
            // restart.
            StandIn.Post("control/team", new { email });
            Ui.Run(() => Ui.Click(Ui.Find<Button>(f, "Check again")));
            Ui.Until(() => Ui.Find<Button>(f, "Start support session").Visible && Ui.Says(f, "Free trial:"), "the support view with its plan");
        }
        finally { Ui.Close(f); }
    }
}
