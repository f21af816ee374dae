using System.Text.Json.Nodes;

namespace Demigod.Tests;

/// Sign in & play and Create account & play, against the stand-in shard.
public class PlayTests
{
    /// <summary>
    /// Fills all four boxes, even those hidden on the sign-in tab, so a test can show which of them
    /// PlayAsync reads; the result is the status line PlayAsync leaves.
    /// </summary>
    static async Task<string> Play(MainForm form, string username, string password, string email = "", string confirm = "")
    {
        form.Get<TextBox>("_username").Text = username;
        form.Get<TextBox>("_password").Text = password;
        form.Get<TextBox>("_email").Text = email;
        form.Get<TextBox>("_confirm").Text = confirm;
        await (Task)form.Call("PlayAsync")!;
        return form.Get<Label>("_status").Text;
    }

    [Fact]
    public Task Signing_in_starts_ClassicUO_logged_in_with_the_token() => Ui.Run(async () =>
    {
        using var shard = new StandInShard();
        string uo = Ui.UoFolder("client.exe", "tiledata.mul");
        var form = Ui.Form(uo);
        // The account is made through the launcher's own API call rather than the window, so only
        // the sign-in goes through Play.
        await Ui.CreateAccount("Ashen", "secret1", "ash@example.org");

        // The padded name checks trimming: both the saved config and the client's arguments expect
        // plain Ashen.
        await Play(form, " Ashen ", "secret1");
        // Waits for the shard's own log line, which it prints only once the client's game login
        // has taken the token.
        await Ui.Until(() => shard.Has("game: Ashen is online"));

        Assert.False(form.Visible);
        Assert.Equal("Ashen", ((Config)Ui.CallStatic("LoadConfig")!).LastUsername);
        Assert.True(File.Exists(Path.Combine(uo, "Clilocs.txt")));
        string encoded = (string)Ui.CallStatic("EncryptCuoPassword", shard.Token)!;
        var settings = JsonNode.Parse(File.ReadAllText(Path.Combine(Ui.ClassicUoDir, "settings.json")))!;
        Assert.Equal(encoded, (string?)settings["password_enc"]);
        Assert.Equal("127.0.0.1", (string?)settings["ip"]);
        Assert.Equal(shard.GamePort, (int)settings["port"]!);
        // Ui.Client finds the process by reading command lines from /proc; the list is compared in
        // order, so any reordering of the launcher's arguments fails this.
        var (client, args) = Ui.Client("Ashen");
        Assert.Equal(new[] { "-ip", "127.0.0.1", "-port", shard.GamePort.ToString(), "-encryption", "0",
            "-clientversion", "7.0.20.0", "-uopath", uo, "-username", "Ashen", "-password", shard.Token,
            "-password_enc", encoded, "-autologin", "true", "-saveaccount", "false", "-skiploginscreen",
            "-reconnect", "false" }, args);
        await Ui.EndWatch(form, client);
    });

    [Fact]
    public Task Creating_an_account_signs_it_in_and_starts_ClassicUO() => Ui.Run(async () =>
    {
        using var shard = new StandInShard();
        var form = Ui.Form(Ui.UoFolder("client.exe", "tiledata.mul"));
        form.Get<Button>("_createTab").PerformClick();

        await Play(form, "Bryn", "secret2", "bryn@example.org", "secret2");
        await Ui.Until(() => shard.Has("game: Bryn is online"));

        Assert.False(form.Visible);
        // A single call means the form created the account once and then signed in without
        // creating it again.
        Assert.Equal(1, shard.Count("account.php"));
        await Ui.EndWatch(form, Ui.Client("Bryn").Process);
    });

    [Fact]
    public Task Names_and_passwords_are_bounded_and_email_and_confirmation_are_checked_only_when_creating() => Ui.Run(async () =>
    {
        using var shard = new StandInShard();
        using var form = Ui.Form(Ui.UoFolder("client.exe", "tiledata.mul"));

        // Trimming makes " ab " two characters, one below the minimum; the next cases are 17 and
        // 21, one past each maximum.
        Assert.Equal("Account names are 3–16 characters.", await Play(form, " ab ", "secret1"));
        Assert.Equal("Account names are 3–16 characters.", await Play(form, new string('a', 17), "secret1"));
        Assert.Equal("Passwords must be 6–20 characters.", await Play(form, "abc", "12345"));
        Assert.Equal("Passwords must be 6–20 characters.", await Play(form, "abc", new string('p', 21)));
        // No sign-in call yet, because every length check refuses before anything is sent; the
        // case below uses the largest lengths allowed, 16 and 20.
        Assert.Equal(0, shard.Count("launcher-login"));
        // Signing in, the hidden email and confirmation are not looked at: the request goes out.
        Assert.Equal("Wrong account name or password.", await Play(form, new string('a', 16), new string('p', 20), "no email", "other"));

        form.Get<Button>("_createTab").PerformClick();
        Assert.Equal("Enter a valid email address.", await Play(form, "abc", "secret1", "no email", "secret1"));
        Assert.Equal("The passwords do not match.", await Play(form, "abc", "secret1", "abc@example.org", "secret2"));
        Assert.Equal(0, shard.Count("account.php"));
    });

    [Fact]
    public Task A_refused_sign_in_is_asked_once_more_and_a_refused_account_is_not_signed_in() => Ui.Run(async () =>
    {
        using var shard = new StandInShard();
        using var form = Ui.Form(Ui.UoFolder("client.exe", "tiledata.mul"));
        await Ui.CreateAccount("Ashen", "secret1", "ash@example.org");

        // Two launcher-login calls for one Play show the single retry; after the refusal the
        // window stays up and no name is saved.
        Assert.Equal("Wrong account name or password.", await Play(form, "Ashen", "secret2"));
        Assert.Equal(2, shard.Count("launcher-login"));
        Assert.True(form.Visible);
        Assert.Null(((Config)Ui.CallStatic("LoadConfig")!).LastUsername);

        form.Get<Button>("_createTab").PerformClick();
        // The shard compares names without regard to case, so ashen is taken; the two account.php
        // calls are Ui.CreateAccount's and this one, and no extra sign-in follows.
        Assert.Equal("That account name is taken.", await Play(form, "ashen", "secret1", "other@example.org", "secret1"));
        Assert.Equal(2, shard.Count("account.php"));
        Assert.Equal(2, shard.Count("launcher-login"));
    });

    [Fact]
    public Task The_login_reaches_ClassicUO_profiles_and_keeps_their_other_settings() => Ui.Run(async () =>
    {
        string profiles = Path.Combine(Ui.NewHome(), ".config", "ClassicUO", "Profiles", "Ashen");
        Directory.CreateDirectory(profiles);
        File.WriteAllText(Path.Combine(profiles, "profile.json"), """{"keep":1}""");
        File.WriteAllText(Path.Combine(profiles, "macros.json"), "{}");

        // A port that is not a number reaches the files as the shard's own port.
        Ui.CallStatic("WriteClassicUoSession", "Ashen", "1-0F", "127.0.0.1", "no port", "/uo");

        var profile = JsonNode.Parse(File.ReadAllText(Path.Combine(profiles, "profile.json")))!;
        // keep survives, so the session is merged into the existing profile, and macros.json is
        // left exactly as written.
        Assert.Equal(1, (int)profile["keep"]!);
        Assert.Equal("1-0F", (string?)profile["password_enc"]);
        Assert.Equal(4593, (int)profile["port"]!);
        Assert.Equal("{}", File.ReadAllText(Path.Combine(profiles, "macros.json")));
        await Task.CompletedTask;
    });
}
