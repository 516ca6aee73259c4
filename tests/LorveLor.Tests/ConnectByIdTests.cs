namespace LorveLor.Tests;

// Connect by Connection ID against the stand-in backend: requestConnection, then the custom-token
// sign-in, the host's name and token refresh.
public class ConnectByIdTests
{
    [Fact]
    public async Task Passcode_of_a_ready_session_gives_a_viewer_session()
    {
        var s = await StandIn.ReadySessionAsync("ANN-PC");
        var (ok, r, err) = await ConnectByIdClient.ConnectAsync(s.ConnId, s.Passcode);

        Assert.True(ok, err);
        Assert.NotEmpty(r!.ViewerUid);
        Assert.NotEmpty(r.RefreshToken);
        Assert.True(r.Cbi is { AttendedFree: true, Locked: false, RemainingMs: > 0 });
        Assert.Equal("ANN-PC", await ConnectByIdClient.FetchHostnameAsync(s.ConnId, r.IdToken));
        Assert.NotNull(await ConnectByIdClient.ExchangeRefreshTokenAsync(r.RefreshToken));
    }

    [Fact]
    public async Task Wrong_passcode_returns_the_backends_error()
    {
        var s = await StandIn.ReadySessionAsync();
        // Picks whichever of the two passcodes differs from the real one.
        var (ok, r, err) = await ConnectByIdClient.ConnectAsync(s.ConnId, s.Passcode == "000000" ? "111111" : "000000");

        Assert.False(ok);
        Assert.Null(r);
        Assert.Equal("Wrong passcode.", err);
    }

    [Fact]
    public async Task Commercial_use_refusal_is_marked_for_the_ui()
    {
        var s = await StandIn.ReadySessionAsync();
        await StandIn.PostAsync("test/cbi", new { connectionId = s.ConnId, commercial = true });

        var (ok, _, err) = await ConnectByIdClient.ConnectAsync(s.ConnId, s.Passcode);

        Assert.False(ok);
        // The UI spots this refusal by its prefix.
        Assert.StartsWith(ConnectByIdClient.CommercialUseErrorPrefix, err);
    }

    [Fact]
    public async Task Used_up_free_tier_is_locked()
    {
        var s = await StandIn.ReadySessionAsync();
        // Free tier used up: no attended time left and attended use locked.
        await StandIn.PostAsync("test/cbi", new
        {
            connectionId = s.ConnId,
            cbi = new { tier = "free", enforce = true, remainingMs = 0, locked = new[] { "attended" }, unattendedRemainingMs = 0 }
        });

        var (ok, r, err) = await ConnectByIdClient.ConnectAsync(s.ConnId, s.Passcode);

        // The connection still succeeds; only the Cbi state shows the lock.
        Assert.True(ok, err);
        Assert.True(r!.Cbi is { Locked: true, AttendedFree: false });
    }
}
