namespace ObmeTix.Tests;

[Collection("app")]
public class StartTests
{
    [Fact]
    public void Start_without_saved_account_shows_only_the_sign_in_view()
    {
        StandIn.Fresh();
        var form = Ui.Open();
        try
        {
            Ui.Until(() => Ui.SignInView(form), "the sign-in view");
            Ui.Run(() =>
            {
                var boxes = Ui.All(form).OfType<TextBox>().Where(t => t.Visible && !t.ReadOnly).ToList();
                // Exactly the email and password fields are editable and visible, and only the
                // password is masked.
                Assert.Equal(2, boxes.Count);
                Assert.Single(boxes, t => t.UseSystemPasswordChar);
                // The other three views stay hidden.
                Assert.False(Ui.Find<Label>(form, "Verify your email").Visible);
                Assert.False(Ui.Find<Label>(form, "Set up your support team").Visible);
                // The session panel is found by type because it has no caption of its own.
                Assert.False(Ui.All(form).OfType<IxbeNex.SupportSessionPanel>().Single().Visible);
                Assert.False(Ui.SignedIn(form));
            });
        }
        finally { Ui.Close(form); }
    }
}
