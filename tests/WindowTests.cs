/*
 * Checks the window on its own, with no shard. It covers what the window shows at start from
 * launcher.json, how the two tabs change the form, and how a client folder is chosen, checked and
 * saved. launcher.json is read from the temporary home that Ui.NewHome points HOME and
 * XDG_CONFIG_HOME at. File dialogs are answered by Ui's timer from Ui.FileName.
 */
namespace Demigod.Tests;

public class WindowTests
{
    [Fact]
    public Task Opens_with_the_last_name_laid_out_under_the_tabs_and_asks_for_a_folder() => Ui.Run(async () =>
    {
        string home = Ui.NewHome();
        // Writes the config where the launcher reads it, under the config home set just above.
        Directory.CreateDirectory(Path.Combine(home, ".config", "Demigod"));
        File.WriteAllText(Path.Combine(home, ".config", "Demigod", "launcher.json"), """{"LastUsername":"Ashen"}""");

        using var form = new MainForm();
        form.Show();
        // Gives the message loop a moment after Show before the layout is read.
        await Task.Delay(100);

        Assert.Equal("Ashen", form.Get<TextBox>("_username").Text);
        Assert.Equal("No client folder chosen yet", form.Get<Label>("_pathLabel").Text);
        Assert.Equal("First, point this at your Ultima Online 7.0.20 files.", form.Get<Label>("_status").Text);
        Assert.True(form.Get<Label>("_userLabel").Top > form.Get<Button>("_signInTab").Bottom);
        Assert.True(form.Get<TextBox>("_password").Top > form.Get<TextBox>("_username").Bottom);
    });

    [Fact]
    public Task Tabs_switch_between_signing_in_and_creating() => Ui.Run(async () =>
    {
        Ui.NewHome();
        using var form = new MainForm();
        form.Show();
        var email = form.Get<TextBox>("_email");
        var play = form.Get<Button>("_play");
        int signInTop = play.Top;

        form.Get<Button>("_createTab").PerformClick();
        Assert.True(email.Visible && form.Get<TextBox>("_confirm").Visible);
        Assert.Equal("CREATE & PLAY", play.Text);
        Assert.StartsWith("New account", form.Get<Label>("_status").Text);
        // The two extra boxes push the button down; going back to the sign-in tab returns it to
        // the same Top.
        Assert.True(play.Top > signInTop);

        form.Get<Button>("_signInTab").PerformClick();
        Assert.False(email.Visible || form.Get<TextBox>("_confirm").Visible);
        Assert.Equal("SIGN IN & PLAY", play.Text);
        Assert.Equal("Sign in with your Demigod account.", form.Get<Label>("_status").Text);
        Assert.Equal(signInTop, play.Top);
        await Task.CompletedTask;
    });

    [Fact]
    public Task A_chosen_client_folder_is_saved_shown_and_kept_for_the_next_start() => Ui.Run(async () =>
    {
        string home = Ui.NewHome();
        string uo = Ui.UoFolder("client.exe", "tiledata.mul");
        using (var form = new MainForm())
        {
            form.Show();
            // Answers the next file dialog with client.exe; the label then shows that file's
            // folder, not the file itself.
            Ui.FileName = Path.Combine(uo, "client.exe");
            Assert.Equal(true, form.Call("PickClient"));
            Assert.Equal(uo, form.Get<Label>("_pathLabel").Text);
        }
        // Checked after the form is disposed: the picked path is already in launcher.json.
        Assert.Contains(uo, File.ReadAllText(Path.Combine(home, ".config", "Demigod", "launcher.json")));

        using var again = new MainForm();
        // A new window reads the saved folder without being shown, and then greets for sign-in
        // instead of asking for a folder.
        Assert.Equal(uo, again.Get<Label>("_pathLabel").Text);
        Assert.Equal("Sign in with your Demigod account.", again.Get<Label>("_status").Text);
        await Task.CompletedTask;
    });

    [Fact]
    public Task Only_a_folder_with_the_client_files_is_taken_and_cancelling_changes_nothing() => Ui.Run(async () =>
    {
        string home = Ui.NewHome();
        using var form = new MainForm();
        form.Show();

        Ui.FileName = Path.Combine(Ui.UoFolder("client.exe"), "client.exe");
        // A folder with client.exe but no tiledata is refused with a message box titled Demigod,
        // which Ui closes; setting FileName to null then cancels the dialog.
        Assert.Equal(false, form.Call("PickClient"));
        Assert.Contains("Demigod", Ui.Dialogs);
        Ui.FileName = null;
        Assert.Equal(false, form.Call("PickClient"));
        Assert.Equal("No client folder chosen yet", form.Get<Label>("_pathLabel").Text);
        // Neither the refusal nor the cancel writes launcher.json.
        Assert.False(File.Exists(Path.Combine(home, ".config", "Demigod", "launcher.json")));

        // tiledata.uop counts as well as tiledata.mul, but tiledata without client.exe does not.
        Assert.Equal(true, Ui.CallStatic("IsValidUoPath", Ui.UoFolder("client.exe", "tiledata.uop")));
        Assert.Equal(false, Ui.CallStatic("IsValidUoPath", Ui.UoFolder("tiledata.mul")));
        await Task.CompletedTask;
    });
}
