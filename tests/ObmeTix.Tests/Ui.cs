using System.Reflection;

namespace ObmeTix.Tests;

/// <summary>
/// One UI thread for the whole run, as the app has one: Mono's WinForms keeps a single driver per
/// process. Tests build forms on it and read them through it.
/// </summary>
internal static class Ui
{
    private static readonly Control Host = StartThread();

    private static Control StartThread()
    {
        Control? host = null;
        var ready = new ManualResetEventSlim();
        var t = new Thread(() =>
        {
            host = new Control();
            host.CreateControl();
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        ready.Wait();
        return host!;
    }

    public static T Run<T>(Func<T> f) => (T)Host.Invoke(f);
    public static void Run(Action a) => Host.Invoke(a);

    /// <summary>Polls on the UI thread until the condition holds; fails after the timeout.</summary>
    public static void Until(Func<bool> condition, string what, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!Run(condition))
        {
            if (DateTime.UtcNow > end) Assert.Fail("Timed out waiting for: " + what);
            Thread.Sleep(50);
        }
    }

    /// <summary>The control of that type and text anywhere under root (texts are what a user sees).</summary>
    public static T Find<T>(Control root, string text) where T : Control
        => All(root).OfType<T>().FirstOrDefault(c => c.Text == text) ?? throw new InvalidOperationException($"no {typeof(T).Name} '{text}'");

    public static IEnumerable<Control> All(Control root)
        => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    /// <summary>True when a visible label under root contains the text.</summary>
    public static bool Says(Control root, string text)
        => All(root).Any(c => c.Visible && c is Label && c.Text.Contains(text));

    public static void Click(Control c)
    {
        if (c is LinkLabel l)
            typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.Instance | BindingFlags.NonPublic)!
                .Invoke(l, new object[] { new LinkLabelLinkClickedEventArgs(l.Links[0]) });
        else ((Button)c).PerformClick();
    }

    /// <summary>A start of the app: MainForm built and shown as Program does.</summary>
    public static MainForm Open()
        => Run(() => { var f = new MainForm(); f.Show(); return f; });

    public static void Close(Form f) => Run(f.Close);

    public static bool SignInView(Control f) => Find<Button>(f, "Sign in").Visible;
    public static bool SignedIn(Control f) => Find<LinkLabel>(f, "Sign out").Visible;

    /// <summary>Types into the email and password fields (call on the UI thread).</summary>
    public static void Fill(Control f, string email, string password)
    {
        var boxes = All(f).OfType<TextBox>().Where(t => t.Visible && !t.ReadOnly).ToList();
        boxes.Single(t => !t.UseSystemPasswordChar).Text = email;
        boxes.Single(t => t.UseSystemPasswordChar).Text = password;
    }

    public static MainForm SignIn(string email, string password)
    {
        var f = Open();
        Until(() => SignInView(f), "the sign-in view");
        Run(() => { Fill(f, email, password); Click(Find<Button>(f, "Sign in")); });
        Until(() => SignedIn(f), "signed in");
        return f;
    }
}
