using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Demigod.Tests;

/// Runs the window the way Program does: on one thread with a message loop of its own.
static class Ui
{
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    static readonly SynchronizationContext Loop = StartLoop();

    /// What the next file dialog is answered with; null cancels it.
    public static string? FileName;
    /// The titles of the dialogs that opened over the window, in order; each message box is closed.
    public static readonly List<string> Dialogs = new();

    static SynchronizationContext StartLoop()
    {
        var ready = new TaskCompletionSource<SynchronizationContext>();
        var thread = new Thread(() =>
        {
            var context = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(context);
            ready.SetResult(context);
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (_, _) => AnswerDialogs();
            timer.Start();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return ready.Task.Result;
    }

    /// Runs the body on the window's thread; a body that never ends fails after a minute.
    public static async Task Run(Func<Task> body)
    {
        var done = new TaskCompletionSource<bool>();
        FileName = null;
        Dialogs.Clear();
        Loop.Post(async _ =>
        {
            try { await body(); done.SetResult(true); }
            catch (Exception e) { done.SetException(e); }
        }, null);
        if (await Task.WhenAny(done.Task, Task.Delay(TimeSpan.FromMinutes(1))) != done.Task)
            throw new TimeoutException("the window's thread did not finish the test");
        await done.Task;
    }

    /// A home of its own, so launcher.json and ClassicUO's profiles land there.
    public static string NewHome()
    {
        string home = Path.Combine(Path.GetTempPath(), "demigod-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, ".local", "share"));
        return home;
    }

    public static string UoFolder(params string[] files)
    {
        string dir = Path.Combine(NewDir(), "UO");
        Directory.CreateDirectory(dir);
        foreach (string file in files) File.WriteAllText(Path.Combine(dir, file), "");
        return dir;
    }

    /// A window shown as Program shows it, with a saved client folder.
    public static MainForm Form(string uo)
    {
        NewHome();
        CallStatic("SaveConfig", new Config { UoPath = uo });
        var form = new MainForm();
        form.Show();
        return form;
    }

    public static string ClassicUoDir => Path.Combine(AppContext.BaseDirectory, "ClassicUO");

    public static async Task<ApiReply> CreateAccount(string username, string password, string email) =>
        (await (Task<ApiReply?>)CallStatic("PostApiAsync", Shard.AccountApi,
            new { action = "create", username, password, email })!)!;

    public static async Task Until(Func<bool> condition, int seconds = 20)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !condition(); await Task.Delay(100))
            if (DateTime.UtcNow > end) throw new TimeoutException("still waiting");
    }

    /// The arguments of the running ClassicUO that the launcher started for this account.
    public static (Process Process, string[] Args) Client(string username)
    {
        foreach (var process in Process.GetProcesses())
        {
            string[] args;
            try { args = File.ReadAllText($"/proc/{process.Id}/cmdline").Split('\0'); } catch { continue; }
            args = args.SkipWhile(a => !a.EndsWith("ClassicUO.exe")).Skip(1).Where(a => a.Length > 0).ToArray();
            if (args.Contains(username)) return (process, args);
        }
        throw new InvalidOperationException("no ClassicUO for " + username);
    }

    /// Ends the client that the window watches, and waits until the watch has closed the window.
    public static async Task EndWatch(MainForm form, Process client)
    {
        client.Kill();
        await Until(() => form.IsDisposed);
    }

    static string NewDir() => Path.Combine(Path.GetTempPath(), "demigod-" + Guid.NewGuid().ToString("N"));

    static void AnswerDialogs()
    {
        foreach (var dialog in Application.OpenForms.Cast<Form>().Where(f => f is not MainForm && f.Visible).ToList())
        {
            Dialogs.Add(dialog.Text);
            var name = All(dialog).OfType<ComboBox>().FirstOrDefault(c => c.DropDownStyle == ComboBoxStyle.DropDown);
            if (name is null || FileName is null) { dialog.Close(); continue; }
            name.Text = FileName;
            var open = All(dialog).OfType<Button>().First(b => b.Text == "Open");
            dialog.BeginInvoke(new Action(open.PerformClick));
        }
    }

    static IEnumerable<Control> All(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

    public static T Get<T>(this object target, string field) =>
        (T)target.GetType().GetField(field, Any)!.GetValue(target)!;

    public static object? Call(this object target, string method, params object?[] args) =>
        target.GetType().GetMethod(method, Any)!.Invoke(target, args);

    public static object? CallStatic(string method, params object?[] args) =>
        typeof(MainForm).GetMethod(method, Any)!.Invoke(null, args);
}

/// The stand-in shard (stubs/Shard) on free loopback ports, with the launcher's API pointed at it.
sealed class StandInShard : IDisposable
{
    readonly Process _process;
    readonly List<string> _lines = new();
    public int GamePort { get; } = FreePort();

    public StandInShard(params string[] options)
    {
        int api = FreePort();
        _process = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Shard.exe"),
            $"--api-port {api} --game-port {GamePort} " + string.Join(" ", options))
            { UseShellExecute = false, RedirectStandardOutput = true })!;
        _process.OutputDataReceived += (_, e) => { if (e.Data is not null) lock (_lines) _lines.Add(e.Data); };
        _process.BeginOutputReadLine();
        Environment.SetEnvironmentVariable("DEMIGOD_API", $"http://127.0.0.1:{api}/api");
        SpinWait.SpinUntil(() => Has("shard: API at"), 10000);
    }

    public bool Has(string text) { lock (_lines) return _lines.Any(l => l.StartsWith(text)); }

    /// How many times the launcher made this call.
    public int Count(string call) { lock (_lines) return _lines.Count(l => l.StartsWith("shard: /api/" + call)); }

    /// The token of the last sign-in.
    public string Token
    {
        get { lock (_lines) return _lines.Select(l => Regex.Match(l, "\"Token\":\"(\\w+)\"")).Last(m => m.Success).Groups[1].Value; }
    }

    public static int FreePort()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose() { try { _process.Kill(); } catch { } }
}
