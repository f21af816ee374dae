/*
 * A Windows Forms launcher that checks the typed account details and, in create mode, first asks
 * the shard's account endpoint to make the account. It then requests a login token, writes that
 * token and the server address into ClassicUO's JSON settings files and starts ClassicUO with the
 * same values on its command line. After a launch it hides itself and polls the token-status
 * endpoint every five seconds. Depending on the replies it may close the client, and it closes
 * itself once that watch ends. A small JSON config in the user's application-data folder keeps the
 * chosen client folder, the last account name and whether shortcuts were made.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Demigod;

/// One window, two doors: sign in, or found an account. No browser step.
/// Choosing begins a watch over the child client; once it is closed the
/// launcher closes too.
internal sealed class MainForm : Form
{
    /// <summary>
    /// The palette below is shared by the controls and by the gradient drawn in OnPaintBackground.
    /// </summary>
    static readonly Color Ink = Color.FromArgb(18, 12, 8);
    static readonly Color Leather = Color.FromArgb(74, 52, 38);
    static readonly Color Gold = Color.FromArgb(212, 175, 106);
    static readonly Color GoldBright = Color.FromArgb(240, 212, 138);
    static readonly Color Parchment = Color.FromArgb(232, 215, 184);

    /// <summary>
    /// One client is shared by every request, so all shard calls share this 15-second limit; a
    /// timeout surfaces as an exception in the caller.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    static readonly Regex EmailRx = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$",
        RegexOptions.IgnoreCase);

    readonly Label _status, _pathLabel;
    readonly Button _signInTab, _createTab, _play;
    readonly TextBox _email, _username, _password, _confirm;
    readonly Label _emailLabel, _userLabel, _passLabel, _confirmLabel;
    readonly LinkLabel _changePath;
    readonly Config _config;
    /// <summary>
    /// True in create mode; read by LayoutFields and PlayAsync to decide which rows show and which
    /// checks run.
    /// </summary>
    bool _creating;
    /// <summary>
    /// Set only for the lifetime of WatchLoginThenExit; while true, OnFormClosing hides the window
    /// instead of closing it.
    /// </summary>
    bool _watching;

    public MainForm()
    {
        // Loaded first because the account-name box and the path label below read from it.
        _config = LoadConfig();

        Text = "Demigod";
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(540, 540);
        BackColor = Ink;
        ForeColor = Parchment;
        Font = new Font("Georgia", 11f);
        // Takes the icon from the running executable; any failure leaves the default icon.
        try { if (Environment.ProcessPath is { } self) Icon = Icon.ExtractAssociatedIcon(self); }
        catch { /* the icon is decoration, not a requirement */ }

        var heading = new Label
        {
            Text = "DEMIGOD", ForeColor = GoldBright,
            Font = new Font("Georgia", 22f, FontStyle.Bold),
            AutoSize = false, TextAlign = ContentAlignment.MiddleCenter,
            Dock = DockStyle.Top, Height = 52,
        };
        var sub = new Label
        {
            Text = "FREESHARD", ForeColor = Gold,
            Font = new Font("Georgia", 11f, FontStyle.Bold),
            AutoSize = false, TextAlign = ContentAlignment.TopCenter,
            Dock = DockStyle.Top, Height = 24,
        };

        _status = new Label
        {
            Text = "Sign in or create an account to enter.",
            ForeColor = Parchment, AutoSize = false,
            TextAlign = ContentAlignment.MiddleCenter,
            Dock = DockStyle.Top, Height = 36,
        };
        _pathLabel = new Label
        {
            ForeColor = Color.FromArgb(180, 160, 120),
            Font = new Font("Consolas", 8.5f),
            AutoSize = false, TextAlign = ContentAlignment.MiddleCenter,
            Dock = DockStyle.Top, Height = 28,
        };

        _signInTab = TabButton("SIGN IN", 0);
        _createTab = TabButton("CREATE ACCOUNT", 1);
        _signInTab.Click += (_, _) => SetMode(create: false);
        _createTab.Click += (_, _) => SetMode(create: true);

        _emailLabel = FieldLabel("Email");
        _email = FieldBox();
        _userLabel = FieldLabel("Account name");
        _username = FieldBox();
        _username.Text = _config.LastUsername ?? "";
        _passLabel = FieldLabel("Password");
        _password = FieldBox();
        _password.UseSystemPasswordChar = true;
        _confirmLabel = FieldLabel("Confirm password");
        _confirm = FieldBox();
        _confirm.UseSystemPasswordChar = true;

        // UseMnemonic is off so the ampersand in the caption is drawn literally instead of marking
        // an access key.
        _play = new Button
        {
            Text = "SIGN IN & PLAY", BackColor = Leather, ForeColor = GoldBright,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Georgia", 14f, FontStyle.Bold),
            Size = new Size(260, 48), Cursor = Cursors.Hand, UseMnemonic = false,
        };
        _play.FlatAppearance.BorderColor = Gold;
        _play.FlatAppearance.BorderSize = 2;
        // The async lambda lets PlayAsync's awaits run without blocking the UI thread.
        _play.Click += async (_, _) => await PlayAsync();

        _changePath = new LinkLabel
        {
            Text = "Choose Ultima Online 7.0.20 folder",
            LinkColor = Gold, ActiveLinkColor = GoldBright, VisitedLinkColor = Gold,
            AutoSize = true,
        };
        _changePath.LinkClicked += (_, _) => PickClient();

        // The form layout: credentials first, the path and button below.
        var body = new Panel { Dock = DockStyle.Fill };
        body.Controls.AddRange([_signInTab, _createTab, _emailLabel, _email, _userLabel,
            _username, _passLabel, _password, _confirmLabel, _confirm, _play, _changePath]);
        // Fields are positioned by hand, so every panel resize recomputes their centred positions.
        body.Resize += (_, _) => LayoutFields(body);

        var footer = new Label
        {
            Text = $"Two accounts per person  ·  {Shard.Host}:{Shard.Port}",
            ForeColor = Color.FromArgb(140, 120, 90),
            Font = new Font("Georgia", 8.5f),
            AutoSize = false, TextAlign = ContentAlignment.MiddleCenter,
            Dock = DockStyle.Bottom, Height = 26,
        };
        // Docked controls lay out in reverse order of adding: heading, added last, takes the very
        // top, then sub, status and path label stack under it, footer takes the bottom, and body,
        // added first, fills what remains.
        Controls.Add(body);
        Controls.Add(footer);
        Controls.Add(_pathLabel);
        Controls.Add(_status);
        Controls.Add(sub);
        Controls.Add(heading);

        RefreshPathLabel();
        // Runs after the panel owns the fields, so SetMode can lay them out at once.
        SetMode(create: false);
        // Must follow SetMode, which overwrites the status text with its own prompt.
        if (!IsValidUoPath(ResolvedUoPath))
            _status.Text = "First, point this at your Ultima Online 7.0.20 files.";
    }

    /// <summary>
    /// Each tab is 200 wide; LayoutFields places them 210 left of centre and 10 right of it,
    /// leaving a 20-pixel gap.
    /// </summary>
    static Button TabButton(string text, int slot) => new()
    {
        Text = text, Tag = slot, BackColor = Leather, ForeColor = GoldBright,
        FlatStyle = FlatStyle.Flat, Size = new Size(200, 34), Cursor = Cursors.Hand,
    };

    static Label FieldLabel(string text) => new()
    {
        Text = text, ForeColor = Gold, AutoSize = false, Size = new Size(300, 20),
    };

    static TextBox FieldBox() => new()
    {
        Width = 300, BackColor = Color.FromArgb(40, 28, 18), ForeColor = Parchment,
        BorderStyle = BorderStyle.FixedSingle,
    };

    /// <summary>
    /// For a 540-pixel-wide body, fields start at x = 120. In sign-in mode the rows land at y 54,
    /// 74, 108, 128 and the button at 172; in create mode there are eight rows and the button sits
    /// at 280.
    /// </summary>
    void LayoutFields(Panel body)
    {
        int x = (body.Width - 300) / 2;
        _signInTab.Left = body.Width / 2 - 210; _createTab.Left = body.Width / 2 + 10;
        _signInTab.Top = _createTab.Top = 8;

        int y = 54;
        foreach (var control in new Control[] { _emailLabel, _email, _userLabel, _username,
                                                _passLabel, _password, _confirmLabel, _confirm })
        {
            // The mode's hidden rows take no space, so in sign-in mode the email and confirm rows
            // collapse and the button moves up. The mode decides, not Visible: that reads false
            // for every control until the form itself is shown.
            if (!_creating && (control == _emailLabel || control == _email ||
                               control == _confirmLabel || control == _confirm)) continue;
            control.Left = x; control.Top = y;
            // A label takes 20 pixels and a text box 34, which includes the gap before the next
            // row.
            y += control is TextBox ? 34 : 20;
        }
        _play.Left = (body.Width - _play.Width) / 2;
        _play.Top = y + 10;
        _changePath.Left = (body.Width - _changePath.Width) / 2;
        _changePath.Top = _play.Bottom + 12;
    }

    /// <summary>
    /// Toggles the email and confirm rows, the button caption, the highlighted tab border and the
    /// status prompt, then re-lays the panel.
    /// </summary>
    void SetMode(bool create)
    {
        _creating = create;
        _emailLabel.Visible = _email.Visible = create;
        _confirmLabel.Visible = _confirm.Visible = create;
        _play.Text = create ? "CREATE & PLAY" : "SIGN IN & PLAY";
        _signInTab.FlatAppearance.BorderColor = create ? Color.FromArgb(80, 60, 40) : Gold;
        _createTab.FlatAppearance.BorderColor = create ? Gold : Color.FromArgb(80, 60, 40);
        _status.Text = create
            ? "New account: email, a unique name, and a password. Two accounts each."
            : "Sign in with your Demigod account.";
        // The Parent test skips layout when the fields are not yet in a panel.
        if (_emailLabel.Parent is Panel body) LayoutFields(body);
    }

    /// <summary>
    /// Flow: ensure a client folder, validate input, optionally create the account, get a token,
    /// save the name, launch, then hand off to the watcher. Every failure path goes through
    /// ShowError, which re-enables the button that is disabled here.
    /// </summary>
    async Task PlayAsync()
    {
        // With no usable folder the file picker opens; cancelling it or choosing an invalid folder
        // stops here without any request.
        if (!IsValidUoPath(ResolvedUoPath) && !PickClient()) return;

        string username = _username.Text.Trim();
        string password = _password.Text;
        string email = _email.Text.Trim();

        // Limits count characters after trimming the name; the password is not trimmed, so spaces
        // count toward 6–20.
        if (username.Length is < 3 or > 16) { ShowError("Account names are 3–16 characters."); return; }
        if (password.Length is < 6 or > 20) { ShowError("Passwords must be 6–20 characters."); return; }
        if (_creating)
        {
            if (!EmailRx.IsMatch(email)) { ShowError("Enter a valid email address."); return; }
            if (password != _confirm.Text) { ShowError("The passwords do not match."); return; }
        }

        // Disabled so a second click cannot start a parallel request while awaits are pending.
        _play.Enabled = false;
        _status.Text = _creating ? "Creating your account…" : "Signing in…";
        try
        {
            if (_creating)
            {
                var made = await PostApiAsync(Shard.AccountApi, new
                {
                    action = "create", username, password, email,
                });
                // A null reply (the body was JSON null) and an Ok of false both stop before any
                // login attempt.
                if (made is null || !made.Ok)
                {
                    ShowError(made?.Error ?? "The shard did not accept that request.");
                    return;
                }
            }

            // One retry at most, made after the first request has answered.
            var login = await RequestTokenAsync(username, password, retry: true);
            if (login is null || !login.Ok || string.IsNullOrWhiteSpace(login.Token))
            {
                ShowError(login?.Error ?? "Unable to sign in.");
                return;
            }

            // The name is saved only after a token arrives, so a failed sign-in leaves the
            // previous remembered name.
            _config.LastUsername = username;
            SaveConfig(_config);
            _status.Text = "Opening the gates…";

            // The login reply may redirect to another host; a blank host keeps the default.
            string host = string.IsNullOrWhiteSpace(login.Host) ? Shard.Host : login.Host;
            // A port of 0, which is also the value when the field is absent, falls back to Shard.Port.
            string port = login.Port > 0 ? login.Port.ToString() : Shard.Port;
            if (TryLaunch(username, login.Token, host, port, out var cuo, out var error))
            {
                // ShowInTaskbar recreates the window handle; set before Hide, Mono keeps it hidden.
                ShowInTaskbar = false;
                Hide();
                // A missing or non-positive lifetime falls back to Shard.TokenSeconds. WatchLoginThenExit
                // applies the same floor again.
                int lifetime = login.ExpiresIn > 0 ? login.ExpiresIn : Shard.TokenSeconds;
                // Not awaited: the watcher runs on the UI context while this method returns, and
                // the watcher itself closes the form.
                WatchLoginThenExit(cuo!, login.Token, lifetime);
            }
            else ShowError(error);
        }
        catch (Exception ex)
        {
            // Network errors, timeouts, unparseable replies and exceptions thrown while launching
            // all land here.
            ShowError("Could not reach the shard: " + ex.Message);
        }
    }

    /// One request, then one follow-up when the first brings no token.
    static async Task<ApiReply?> RequestTokenAsync(string username, string password, bool retry)
    {
        // An exception from the first request propagates to the caller and no second request is
        // made.
        var resp = await PostApiAsync(Shard.LauncherLoginApi,
                                      new { username, password });
        // Success means Ok with a non-blank token; anything else counts as "no token".
        if (resp is not null && resp.Ok && !string.IsNullOrWhiteSpace(resp.Token)) return resp;
        if (!retry) return resp;
        return await PostApiAsync(Shard.LauncherLoginApi,
                                  new { username, password });
    }

    /// <summary>
    /// The HTTP status code is not checked: whatever body comes back is deserialized, and a
    /// non-JSON body throws. Default serializer options apply, so JSON names must match ApiReply's
    /// property names exactly, including case.
    /// </summary>
    static async Task<ApiReply?> PostApiAsync(string url, object payload)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        using var resp = await Http.SendAsync(req);
        var raw = await resp.Content.ReadAsStringAsync();
        return JsonSerializer.Deserialize<ApiReply>(raw);
    }

    /// <summary>
    /// The single failure path for PlayAsync: it restores the button, mirrors the message in the
    /// status line and shows a modal warning.
    /// </summary>
    void ShowError(string message)
    {
        _play.Enabled = true;
        _status.Text = message;
        MessageBox.Show(this, message, "Demigod", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    // ---- paths & shortcut ---------------------------------------------------

    static string AppDir => Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;

    /// <summary>
    /// Creates the Demigod folder on every read, so SaveConfig can write without checking.
    /// </summary>
    static string ConfigPath
    {
        get
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Demigod");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "launcher.json");
        }
    }

    static string ClassicUoDir => Path.Combine(AppDir, "ClassicUO");
    static string ClassicUoExe => Path.Combine(ClassicUoDir, "ClassicUO.exe");
    static string BundledClientDir => Path.Combine(AppDir, "Client");
    /// <summary>
    /// True whenever a valid client sits in the Client folder beside the launcher, whichever folder
    /// is configured.
    /// </summary>
    bool IsBundledClient => IsValidUoPath(BundledClientDir);

    /// The folder actually launched with. Demigod ships with the client
    /// beside the launcher, so the happy path is zero questions asked.
    string ResolvedUoPath
    {
        get
        {
            // A valid configured folder wins; then the bundled one; otherwise the configured value
            // is returned even if invalid or null, so callers must still validate it.
            if (IsValidUoPath(_config.UoPath)) return _config.UoPath;
            if (IsValidUoPath(BundledClientDir)) return BundledClientDir;
            return _config.UoPath;
        }
    }

    // ---- launching the retail client ----------------------------------------

    bool TryLaunch(string username, string token, string host, string port,
                   out Process? cuo, out string error)
    {
        // Both outputs are set first so every return leaves them defined.
        error = ""; cuo = null;

        string uo = ResolvedUoPath;
        if (!IsValidUoPath(uo))
        {
            error = "Select the folder that contains your Ultima Online 7.0.20 client.exe.";
            return false;
        }
        if (!File.Exists(ClassicUoExe))
        {
            error = "ClassicUO is missing from this launcher folder. Re-download Demigod.";
            return false;
        }

        // Runs before the settings are written; a missing source or a failed copy does not stop
        // the launch.
        TryPatchClilocs(uo);

        // The token is also handed over encoded: a version prefix, then the
        // token XORed with the machine name, in hex.
        string passwordEnc = EncryptCuoPassword(token);
        // Exceptions from writing settings files are not caught here, so they escape TryLaunch to
        // PlayAsync's catch.
        WriteClassicUoSession(username, passwordEnc, host, port, uo);

        // The raw token goes in -password and the encoded form in -password_enc, so the client
        // receives both.
        string[] args =
        {
            "-ip", host, "-port", port, "-encryption", Shard.Encryption,
            "-clientversion", Shard.ClientVersion, "-uopath", uo,
            "-username", username, "-password", token, "-password_enc", passwordEnc,
            "-autologin", "true", "-saveaccount", "false", "-skiploginscreen", "-reconnect", "false",
        };
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = ClassicUoExe,
                WorkingDirectory = ClassicUoDir,
                UseShellExecute = false,
            };
            // ArgumentList quotes each entry separately, so a folder path with spaces stays one
            // argument.
            foreach (string arg in args) startInfo.ArgumentList.Add(arg);
            cuo = Process.Start(startInfo);
            // Runs only after a successful start; it makes shortcuts at most once per config.
            TryCreateShortcut();
            return true;
        }
        catch (Exception ex)
        {
            error = "Could not start ClassicUO: " + ex.Message;
            return false;
        }
    }

    /// Watch the child, then end together. While the client lives the
    /// launcher stays hidden. Once the account has been seen online, two
    /// offline readings close the client; before that, after the token's
    /// lifetime, an offline or never-used session closes it. Failed or
    /// unclear replies keep watching.
    async Task WatchLoginThenExit(Process cuo, string token, int expiresIn)
    {
        _watching = true;
        // The token's lifetime bounds how long an unused session is kept.
        var deadline = DateTime.UtcNow.AddSeconds(expiresIn > 0 ? expiresIn : Shard.TokenSeconds);
        bool seenOnline = false;
        int corroboration = 0;

        try
        {
            while (true)
            {
                // The delay comes before the first check, so the first status request happens five
                // seconds after launch.
                await Task.Delay(TimeSpan.FromSeconds(5));
                if (cuo.HasExited) break;

                // TokenStatus turns exceptions into null, so a network failure just skips this
                // round.
                var status = await TokenStatus(token);
                if (status is { Ok: true })
                {
                    // Any online reading resets the offline count, so a brief offline blip between
                    // online readings never closes the client.
                    if (status.Online == true)
                    {
                        seenOnline = true;
                        corroboration = 0;
                    }
                    else if (seenOnline)
                    {
                        // Two offline readings end a session that was online.
                        if (status.Online == false) corroboration++;
                        if (corroboration >= 2)
                        {
                            CloseUnusedClient(cuo);
                            break;
                        }
                    }
                    else if (DateTime.UtcNow >= deadline)
                    {
                        // Never came online within the token's lifetime.
                        if (status.Online == false || (!status.Seen && !status.Used))
                        {
                            CloseUnusedClient(cuo);
                            break;
                        }
                    }
                }
                if (cuo is null || cuo.HasExited) break;
            }
        }
        finally
        {
            // Cleared before Close is queued so OnFormClosing lets this close through instead of
            // hiding again.
            _watching = false;
            // BeginInvoke posts Close to the UI thread; without a window handle the application
            // exits directly.
            if (IsHandleCreated) BeginInvoke(Close);
            else Application.Exit();
        }
    }

    /// <summary>
    /// Any exception, including a timeout or a non-JSON reply, becomes null, which the watch loop
    /// treats as an unclear reading.
    /// </summary>
    static async Task<ApiReply?> TokenStatus(string token)
    {
        try
        {
            return await PostApiAsync(Shard.TokenStatusApi, new { token });
        }
        catch { return null; }
    }

    /// <summary>
    /// Asks the client to close politely, gives it two seconds, then kills the whole process tree;
    /// if asking throws, it goes straight to the kill.
    /// </summary>
    static void CloseUnusedClient(Process cuo)
    {
        try
        {
            cuo.CloseMainWindow();
            if (!cuo.WaitForExit(2000)) cuo.Kill(entireProcessTree: true);
        }
        catch
        {
            try { cuo.Kill(entireProcessTree: true); } catch { }
        }
        // Clear the saved login for a session nobody completed.
        try
        {
            // Only ClassicUO's own settings.json is cleared here; the other files
            // WriteClassicUoSession patched keep their values.
            string path = Path.Combine(ClassicUoDir, "settings.json");
            if (!File.Exists(path)) return;
            // A file that is not a JSON object is left unchanged.
            if (JsonNode.Parse(File.ReadAllText(path)) is not JsonObject root) return;
            root["password"] = ""; root["password_enc"] = "";
            root["autologin"] = false;
            File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    /// <summary>
    /// Returns true only when a folder passing IsValidUoPath was chosen and saved; cancel or a bad
    /// folder returns false and keeps the old config.
    /// </summary>
    bool PickClient()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Select your Ultima Online 7.0.20 client.exe",
            Filter = "Ultima Online client|client.exe|All files|*.*",
            FileName = "client.exe",
            CheckFileExists = true,
        };
        if (!string.IsNullOrWhiteSpace(_config.UoPath) && Directory.Exists(_config.UoPath))
            dialog.InitialDirectory = _config.UoPath;
        if (dialog.ShowDialog(this) != DialogResult.OK) return false;

        // CheckFileExists guarantees a real file, so its directory is non-null.
        string dir = Path.GetDirectoryName(dialog.FileName)!;
        if (!IsValidUoPath(dir))
        {
            MessageBox.Show(this, "That folder does not look like Ultima Online 7.0.20.",
                "Demigod", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        _config.UoPath = dir;
        SaveConfig(_config);
        RefreshPathLabel();
        return true;
    }

    void RefreshPathLabel()
    {
        string shown = ResolvedUoPath;
        _pathLabel.Text = string.IsNullOrWhiteSpace(shown) ? "No client folder chosen yet" : shown;
        // The bundled check comes first, so the link reads "Using included…" whenever a bundled
        // client exists, even while the path label shows a different configured folder.
        _changePath.Text = IsBundledClient ? "Using included Demigod client"
            : IsValidUoPath(shown) ? "Change Ultima Online folder"
            : "Choose Ultima Online 7.0.20 folder";
    }

    void TryCreateShortcut()
    {
        // The flag persists in the config, so shortcuts are made at most once.
        if (_config.ShortcutCreated) return;
        try
        {
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // Uses the Windows Script Host COM object through late binding; if the ProgID is
            // absent it returns without setting the flag, so the next launch tries again.
            Type? shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType is null || Environment.ProcessPath is null) return;
            dynamic shell = Activator.CreateInstance(shellType)!;

            void Make(string path)
            {
                dynamic link = shell.CreateShortcut(path);
                link.TargetPath = Environment.ProcessPath;
                link.WorkingDirectory = AppDir;
                link.IconLocation = Environment.ProcessPath;
                link.Description = "Play Demigod";
                link.Save();
            }

            // Both the desktop and the Start menu Programs folder get a Demigod.lnk pointing back
            // at this executable.
            Make(Path.Combine(desktop, "Demigod.lnk"));
            string programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            Directory.CreateDirectory(programs);
            Make(Path.Combine(programs, "Demigod.lnk"));

            // Set only after both shortcuts are saved; any exception above leaves it false.
            _config.ShortcutCreated = true;
            SaveConfig(_config);
        }
        catch { /* a missing shortcut never blocks play */ }
    }

    /// <summary>
    /// Produces "1-" followed by two hex digits per token byte. With machine name "PC" and token
    /// "abc": 0x61^0x50 = 31, 0x62^0x43 = 21, 0x63^0x50 = 33, giving "1-312133".
    /// </summary>
    static string EncryptCuoPassword(string source)
    {
        if (string.IsNullOrEmpty(source)) return "";
        string key = Environment.MachineName ?? "";
        // An empty machine name yields an empty string, which is then passed as the encoded
        // password.
        if (key.Length == 0) return "";

        // ASCII encoding turns any non-ASCII character into '?', and each key character is cut to
        // its low byte.
        byte[] bytes = Encoding.ASCII.GetBytes(source);
        var sb = new StringBuilder(source.Length * 2 + 2);
        sb.Append("1-");
        int keyIndex = 0;
        foreach (byte b in bytes)
        {
            byte value = (byte)(b ^ (byte)key[keyIndex++]);
            sb.AppendFormat("{0:X2}", value);
            // The key index wraps, so a machine name shorter than the token repeats.
            if (keyIndex >= key.Length) keyIndex = 0;
        }
        return sb.ToString();
    }

    static void WriteClassicUoSession(string username, string encryptedPassword,
                                      string host, string port, string uoPath)
    {
        // If the port string fails to parse, the settings files receive Shard.Port, even though the same
        // string is still passed on the command line.
        if (!int.TryParse(port, out int portNumber)) portNumber = int.Parse(Shard.Port);

        var paths = new List<string>
        {
            Path.Combine(ClassicUoDir, "settings.json"),
            Path.Combine(ClassicUoDir, "demigod-login.json"),
        };

        // Also patches ClassicUO settings or profile files found recursively in the roaming and
        // local application-data folders and in its own Data/Profiles folder.
        string[] profileDirs =
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ClassicUO"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClassicUO"),
            Path.Combine(ClassicUoDir, "Data", "Profiles"),
        };
        foreach (string dir in profileDirs)
        {
            if (!Directory.Exists(dir)) continue;
            foreach (string file in Directory.GetFiles(dir, "*.json", SearchOption.AllDirectories))
            {
                string name = Path.GetFileName(file);
                // Only these four file names are patched; other JSON files in the profile folders
                // are left alone.
                if (name.Equals("settings.json", StringComparison.OrdinalIgnoreCase) ||
                    name.Equals("profile.json", StringComparison.OrdinalIgnoreCase) ||
                    name.Equals("globalprofile.json", StringComparison.OrdinalIgnoreCase) ||
                    name.Equals("default.json", StringComparison.OrdinalIgnoreCase))
                    paths.Add(file);
            }
        }

        // Distinct ignores case, so a path found twice with different casing is written once.
        foreach (string path in paths.Distinct(StringComparer.OrdinalIgnoreCase))
            PatchSettingsFile(path, username, encryptedPassword, host, portNumber, uoPath);
    }

    /// <summary>
    /// Existing keys not listed below are kept; unreadable or non-object files are replaced with a
    /// new object holding only these keys.
    /// </summary>
    static void PatchSettingsFile(string path, string username, string encryptedPassword,
                                  string host, int port, string uoPath)
    {
        JsonObject root;
        try
        {
            root = File.Exists(path)
                ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new JsonObject()
                : new JsonObject();
        }
        catch { root = new JsonObject(); }

        root["username"] = username;
        // Both password fields receive the encoded token; the raw token travels only on the
        // command line.
        root["password"] = encryptedPassword;
        root["password_enc"] = encryptedPassword;
        root["ip"] = host;
        root["port"] = port;
        // Throws if Shard.Encryption is not an integer, and that exception propagates to the
        // caller.
        root["encryption"] = int.Parse(Shard.Encryption);
        root["autologin"] = true;
        root["saveaccount"] = false;
        root["reconnect"] = false;
        root["clientversion"] = Shard.ClientVersion;
        root["ultimaonlinedirectory"] = uoPath;

        string? dir = Path.GetDirectoryName(path);
        // Creates the directory so that a listed file whose folder does not exist yet can still be
        // written.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    /// Copies the first bundled `Clilocs.txt` found into the chosen client folder.
    static void TryPatchClilocs(string uoPath)
    {
        // The launcher folder is searched before its Client subfolder; the first existing source
        // is copied, overwriting any file already there.
        string target = Path.Combine(uoPath, "Clilocs.txt");
        foreach (string source in new[] { Path.Combine(AppDir, "Clilocs.txt"), Path.Combine(AppDir, "Client", "Clilocs.txt") })
        {
            if (!File.Exists(source)) continue;
            try { File.Copy(source, target, overwrite: true); } catch { }
            // Returns after the first existing source even when its copy failed, so the second
            // source is not tried.
            return;
        }
    }

    /// A plausible 7.0.20 client folder: a client and static tiledata.
    static bool IsValidUoPath(string? dir) =>
        !string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir) &&
        File.Exists(Path.Combine(dir, "client.exe")) &&
        (File.Exists(Path.Combine(dir, "tiledata.mul")) ||
         File.Exists(Path.Combine(dir, "tiledata.uop")));

    static Config LoadConfig()
    {
        try
        {
            // A missing, unreadable or invalid file, or one holding JSON null, all yield default
            // settings.
            if (File.Exists(ConfigPath))
                return JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigPath)) ?? new Config();
        }
        catch { }
        return new Config();
    }

    /// <summary>
    /// Write errors are not caught here and reach the caller.
    /// </summary>
    static void SaveConfig(Config cfg) =>
        File.WriteAllText(ConfigPath, JsonSerializer.Serialize(cfg, new JsonSerializerOptions { WriteIndented = true }));

    // ---- chrome -------------------------------------------------------------

    /// While the client is being watched, closing only hides the launcher.
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Cancelling keeps the process alive to finish watching the client; the watcher's own
        // Close passes once _watching is false.
        if (_watching) { e.Cancel = true; ShowInTaskbar = false; Hide(); return; }
        base.OnFormClosing(e);
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // A 90-degree angle runs the gradient top to bottom, from Ink to a lighter brown.
        using var brush = new LinearGradientBrush(ClientRectangle, Ink,
                                                  Color.FromArgb(40, 24, 14), 90f);
        e.Graphics.FillRectangle(brush, ClientRectangle);
    }
}

/// A reply envelope from the shard, optionally carrying a login token.
internal sealed class ApiReply
{
    /// <summary>
    /// Fields the server leaves out keep their defaults: 0 for numbers, false for bools, null for
    /// strings.
    /// </summary>
    public int Version { get; set; }
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public string? Token { get; set; }
    public string? Host { get; set; }
    public int Port { get; set; }
    public string? IssuedAt { get; set; }
    public int ExpiresIn { get; set; }
    // token-status additions (absent on other endpoints → defaults)
    public bool Valid { get; set; }
    public bool Expired { get; set; }
    public bool Used { get; set; }
    /// <summary>
    /// Nullable so an absent value stays distinct from false; the watcher counts only an explicit
    /// false as offline.
    /// </summary>
    public bool? Online { get; set; }
    public bool Seen { get; set; }
}
