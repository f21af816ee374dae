using System.Reflection;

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

    public static Task Run(Func<Task> body)
    {
        var done = new TaskCompletionSource<bool>();
        FileName = null;
        Dialogs.Clear();
        Loop.Post(async _ =>
        {
            try { await body(); done.SetResult(true); }
            catch (Exception e) { done.SetException(e); }
        }, null);
        return done.Task;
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
