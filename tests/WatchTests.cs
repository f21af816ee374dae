/*
 * Calls the window's WatchLoginThenExit directly. It is given a ClassicUO stub that the test
 * starts and types into, and a token from the launcher's own API request. The cases cover a
 * session that goes online and then offline, a token left unused past its lifetime, and status
 * requests that fail.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace Demigod.Tests;

/// Watching the session: the client that the launcher started, and the token's status.
public class WatchTests
{
    /// ClassicUO from beside the launcher, logging in at this port; the test types on its input.
    static Process Client(string username, string token, int port) =>
        Process.Start(new ProcessStartInfo(Path.Combine(Ui.ClassicUoDir, "ClassicUO.exe"),
            $"-ip 127.0.0.1 -port {port} -username {username} -password {token}")
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true })!;

    static async Task<string> Token(string username)
    {
        await Ui.CreateAccount(username, "secret1", username + "@example.org");
        var login = await (Task<ApiReply?>)Ui.CallStatic("RequestTokenAsync", username, "secret1", false)!;
        return login!.Token!;
    }

    [Fact]
    public Task A_session_seen_online_then_offline_twice_closes_the_client_and_the_launcher() => Ui.Run(async () =>
    {
        using var shard = new StandInShard();
        var form = Ui.Form(Ui.UoFolder("client.exe", "tiledata.mul"));
        string token = await Token("Ashen");
        using var client = Client("Ashen", token, shard.GamePort);
        await Ui.Until(() => shard.Has("game: Ashen is online"));

        // 300 is the lifetime given to the watch; the test waits for the first status check before
        // logging out, so that check sees the account online.
        var watch = (Task)form.Call("WatchLoginThenExit", client, token, 300)!;
        await Ui.Until(() => shard.Count("token-status") == 1);
        client.StandardInput.WriteLine("logout");
        await watch;

        // The stub exits only on quit, so its exit here means the watch ended it; the three checks
        // are one online and two offline.
        Assert.True(client.HasExited);
        Assert.Equal(3, shard.Count("token-status"));
        await Ui.Until(() => form.IsDisposed);
    });

    [Fact]
    public Task A_token_unused_past_its_lifetime_closes_the_client_and_clears_its_saved_login() => Ui.Run(async () =>
    {
        // With no game server the client cannot log in, so the token stays unused until its
        // one-second lifetime passes.
        using var shard = new StandInShard("--no-game");
        string uo = Ui.UoFolder("client.exe", "tiledata.mul");
        var form = Ui.Form(uo);
        string token = await Token("Ashen");
        // A saved login is written first, so the assertions below show the watch clearing it.
        Ui.CallStatic("WriteClassicUoSession", "Ashen", "1-0F", "127.0.0.1", shard.GamePort.ToString(), uo);
        using var client = Client("Ashen", token, shard.GamePort);

        await (Task)form.Call("WatchLoginThenExit", client, token, 1)!;

        Assert.True(client.HasExited);
        var settings = JsonNode.Parse(File.ReadAllText(Path.Combine(Ui.ClassicUoDir, "settings.json")))!;
        Assert.Equal("", (string?)settings["password"]);
        Assert.Equal("", (string?)settings["password_enc"]);
        Assert.False((bool)settings["autologin"]!);
        await Ui.Until(() => form.IsDisposed);
    });

    [Fact]
    public Task A_failed_status_request_or_a_close_keeps_watching_until_the_client_exits() => Ui.Run(async () =>
    {
        // Nothing listens at this port, so every status request fails.
        Environment.SetEnvironmentVariable("DEMIGOD_API", $"http://127.0.0.1:{StandInShard.FreePort()}/api");
        var form = Ui.Form(Ui.UoFolder("client.exe", "tiledata.mul"));
        using var client = Client("Ashen", "token", StandInShard.FreePort());

        var watch = (Task)form.Call("WatchLoginThenExit", client, "token", 1)!;
        form.Close();
        // Closing only hides the window while the watch runs.
        Assert.False(form.Visible || form.IsDisposed);
        // 6.5 seconds is well past the one-second lifetime, yet the failed checks end neither the
        // client nor the window.
        await Task.Delay(6500);
        Assert.False(client.HasExited || form.IsDisposed);

        client.StandardInput.WriteLine("quit");
        await watch;
        await Ui.Until(() => form.IsDisposed);
    });
}
