using System.Text.Json.Nodes;

namespace LorveLor.Tests;

// FirebaseSignaling against the stand-in's Realtime Database; the test plays the host by reading
// and writing the database.
public class SignalingTests
{
    [Fact]
    public async Task Connection_mode_receives_host_messages_once_and_sends_to_the_pc()
    {
        var s = await StandIn.ReadySessionAsync();
        var (_, r, err) = await ConnectByIdClient.ConnectAsync(s.ConnId, s.Passcode);
        // The error text is shown when connecting failed.
        Assert.True(r is not null, err);
        await using var sig = FirebaseSignaling.ForConnection(s.ConnId, r.ViewerUid, r.IdToken, r.RefreshToken);

        // Connection mode keys both inbox and outbox by the viewer's uid.
        var sent = await RoundTripAsync(sig, r.IdToken, $"connections/{s.ConnId}/to_viewer/{r.ViewerUid}", $"connections/{s.ConnId}/to_pc/{r.ViewerUid}");

        Assert.Equal(r.ViewerUid, (string)sent["deviceId"]!);
    }

    [Fact]
    public async Task Account_mode_uses_the_pcs_paths_with_a_session_ticket()
    {
        var a = await StandIn.SignUpAsync();
        // Account mode: uid and refresh token, then "room1" and "phone1". These two values show up
        // in the paths below.
        await using var sig = new FirebaseSignaling(a.Uid, a.RefreshToken, "room1", "phone1");

        var sent = await RoundTripAsync(sig, a.IdToken, $"users/{a.Uid}/pcs/room1/to_mobile/phone1", $"users/{a.Uid}/pcs/room1/to_pc");

        Assert.Equal("phone1", (string)sent["deviceId"]!);
        // The stand-in stores a ticketed write only with a ticket it issued for this PC.
        Assert.NotNull((string?)sent["ticket"]);
    }

    [Fact]
    public async Task An_old_client_disposed_after_its_replacement_started_leaves_the_new_token()
    {
        var a = await StandIn.SignUpAsync();
        var old = new FirebaseSignaling(a.Uid, a.RefreshToken, "room1", "phone1");
        // The old client starts before the replacement, so the replacement's token is the newer
        // one in the shared FirebaseAuthState.
        await old.StartAsync();
        await using var live = new FirebaseSignaling(a.Uid, a.RefreshToken, "room1", "phone1");
        await live.StartAsync();

        await old.DisposeAsync();

        Assert.Equal(live.CurrentIdToken, FirebaseAuthState.Current?.IdToken);
    }

    // Host → viewer: one message arrives once and is deleted; viewer → host: the message lands in
    // the outbox with the server's timestamp. Returns what landed.
    private static async Task<JsonObject> RoundTripAsync(FirebaseSignaling sig, string hostToken, string inbox, string outbox)
    {
        var got = new List<string>();
        var arrived = new TaskCompletionSource();
        // Locked because the handler can run on another thread. TrySetResult ignores later calls,
        // so a repeated delivery shows up only in the list.
        sig.MessageReceived += (type, _) => { lock (got) got.Add(type); arrived.TrySetResult(); };
        await sig.StartAsync();

        // POST adds the message under a generated child key, as a host would.
        await StandIn.DbAsync(HttpMethod.Post, inbox, hostToken, new { type = "ss_subscribed" });
        await arrived.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // Waits up to 50 × 100 ms = 5 s for the client to delete the delivered message.
        for (int i = 0; i < 50 && await StandIn.DbAsync(HttpMethod.Get, inbox, hostToken) is not null; i++) await Task.Delay(100);
        Assert.Null(await StandIn.DbAsync(HttpMethod.Get, inbox, hostToken));

        var before = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        Assert.True(await sig.SendToPcAsync(new { type = "ss_subscribe", senderId = "desktop" }));
        // Single: exactly one message landed in the outbox.
        var landed = (await StandIn.DbAsync(HttpMethod.Get, outbox, hostToken))!.AsObject().Single().Value!.AsObject();
        Assert.Equal("ss_subscribe", (string)landed["type"]!);
        Assert.InRange((long)landed["ts"]!, before, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        // Checked only after the send, so a second delivery in the meantime would still be caught.
        lock (got) Assert.Equal(["ss_subscribed"], got);
        return landed;
    }
}
