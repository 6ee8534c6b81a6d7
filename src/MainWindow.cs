using System.Drawing;
using System.IO;
using System.Text;

namespace VelteDor.Launcher;

/// <summary>
/// The launcher's window: everything <see cref="ServerController"/> and <see cref="LauncherAccount"/>
/// offer, and a log of all they say.
/// </summary>
public sealed class MainWindow : Form
{
    // The palette of the launcher's dialogs.
    private static readonly Color Backdrop = Color.FromArgb(18, 22, 28);
    private static readonly Color Ink = Color.FromArgb(226, 232, 240);
    private static readonly Color Muted = Color.FromArgb(148, 163, 184);
    private static readonly Color FieldBack = Color.FromArgb(28, 34, 42);
    private static readonly Color Accent = Color.FromArgb(0, 122, 138);

    private readonly ServerController _controller = new();
    private readonly LauncherAccount _account = new(new LauncherPaths());

    private readonly TextBox _log = new();
    private readonly Label _settings = new();
    private readonly Label _status = new();
    private readonly Button _start;
    private readonly Button _stop;
    private readonly Button _signIn;
    private readonly CheckBox _hosting = new();
    private readonly TextBox _admin;
    private readonly TextBox _name;
    private readonly TextBox _tags;
    private readonly List<Control> _needsPrepare = new();

    public MainWindow()
    {
        Text = "0G Nova Adventure - Server";
        AppIcon.Apply(this);
        ClientSize = new Size(900, 640);
        BackColor = Backdrop;
        ForeColor = Ink;
        Font = new Font("Segoe UI", 9F);

        _start = AddButton("Start", 12, 12, () => Run(() => _controller.Start(out var e) ? null : e));
        _stop = AddButton("Stop", 118, 12, () => Run(() => { _controller.Stop(); return null; }));
        var players = AddButton("Players", 224, 12, ShowPlayers);
        var wipe = AddButton("Wipe world", 330, 12, WipeWorld);
        _signIn = AddButton("Sign in", 436, 12, SignInOrOut);
        _needsPrepare.AddRange([_start, _stop, players, wipe]);

        _settings.SetBounds(12, 50, 876, 18);
        _settings.ForeColor = Muted;
        _status.SetBounds(12, 72, 876, 108);

        _hosting.Text = "Let friends connect";
        _hosting.AutoCheck = false;
        _hosting.SetBounds(12, 186, 160, 24);
        _hosting.Click += (_, _) => ToggleHosting();
        _needsPrepare.Add(_hosting);
        var check = AddButton("Check connection", 180, 184, () => Run(() =>
        {
            HostingSetup.Print(_controller.Diagnose());
            return null;
        }));
        check.Width = 140;
        _needsPrepare.Add(check);

        _admin = AddField("Admin account", 12, 220, _controller.AdminAccount);
        AddButton("Set admin", 330, 236, () => { _controller.SetAdminAccount(_admin.Text); RefreshStatus(); });
        _name = AddField("Server name (blank: " + _controller.DefaultServerName + ")", 12, 266,
            _controller.HasChosenName ? _controller.ServerName : string.Empty);
        _tags = AddField("Tags", 436, 266, _controller.TagsText);
        AddButton("Save name", 436 + 318, 282, () =>
        {
            string name = _name.Text, tags = _tags.Text;
            Run(() => _controller.SaveIdentity(name, tags, out var e) ? null : e);
        });
        AddButton("Publish", 12, 316, () => Run(() => _controller.Publish(out var e) ? null : e));
        AddButton("Unpublish", 118, 316, () => Run(() => _controller.Unpublish(out var e) ? null : e));

        _log.Multiline = true;
        _log.ReadOnly = true;
        _log.ScrollBars = ScrollBars.Vertical;
        _log.SetBounds(12, 356, 876, 272);
        _log.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        _log.BackColor = FieldBack;
        _log.ForeColor = Ink;
        _log.Font = new Font("Consolas", 9F);
        Controls.AddRange([_settings, _status, _hosting, _log]);

        foreach (var control in _needsPrepare)
            control.Enabled = false;

        _controller.Log += Append;
        _controller.VersionChanged += () => OnUi(RefreshStatus);
        Console.SetOut(new LogWriter(Append));

        var poll = new System.Windows.Forms.Timer { Interval = 2000 };
        poll.Tick += (_, _) => RefreshStatus();
        poll.Start();

        Shown += (_, _) => Opened();
        FormClosing += (_, _) => _controller.ShutDown();
    }

    private void Opened()
    {
        Append(_controller.VersionLogLine);
        if (_controller.IsFirstRun)
            Append("First start: the server is downloaded and its database is set up. This takes a few minutes, once.");
        RefreshStatus();

        Run(() => _controller.Prepare(out var e) ? null : e, done: ok =>
        {
            foreach (var control in _needsPrepare)
                control.Enabled = ok;
        });

        if (_account.IsSignedIn)
        {
            Task.Run(_account.RefreshAsync).ContinueWith(_ => OnUi(AdoptAccount));
        }
        AdoptAccount();
    }

    private void AdoptAccount()
    {
        _controller.HostToken = _account.AccessToken ?? string.Empty;
        Text = "0G Nova Adventure - Server" + _account.StatusSuffix;
        _signIn.Text = _account.IsSignedIn ? "Sign out " + _account.Username : "Sign in";
    }

    private void SignInOrOut()
    {
        if (_account.IsSignedIn)
        {
            _account.SignOut();
            Append("Signed out.");
        }
        else
        {
            using var dialog = new LoginDialog(_account);
            if (dialog.ShowDialog(this) == DialogResult.OK)
                Append("Signed in as " + _account.Username + ".");
        }
        AdoptAccount();
    }

    private void ToggleHosting()
    {
        if (_controller.AllowRemotePlayers)
        {
            Run(() => { _controller.DisableHosting(); return null; });
            return;
        }
        Run(() =>
        {
            HostingSetup.Print(_controller.EnableHosting());
            return _controller.RestartForHosting(out var e) ? null : e;
        });
    }

    private void ShowPlayers()
    {
        Run(() =>
        {
            var players = _controller.ListPlayers();
            OnUi(() =>
            {
                using var dialog = new PlayersDialog(players, _controller);
                dialog.ShowDialog(this);
            });
            return null;
        });
    }

    private void WipeWorld()
    {
        if (MessageBox.Show(this, "Delete the whole world? Every player but staff starts again from nothing.",
                "Wipe world", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            return;
        Run(() =>
        {
            if (!_controller.WipeWorld(out var e)) return e;
            Append("The world was wiped. Staff accounts were kept.");
            return null;
        });
    }

    private void RefreshStatus()
    {
        _settings.Text = $"Installed server: {_controller.VersionText}    Last update check: {_controller.UpdateOutcome}";
        _status.Text =
            $"Server:        {(_controller.IsRunning ? "running" : "stopped")}\n" +
            $"This PC:       {_controller.LocalUrl}\n" +
            $"Same network:  {_controller.LanUrl ?? "-"}\n" +
            $"Internet:      {_controller.PublicUrl ?? "-"}\n" +
            $"Join code:     {_controller.JoinCode ?? "-"}    Method: {_controller.Method}    " +
            $"Game socket bound: {(_controller.GameSocketBound ? "yes" : "no")}\n" +
            $"Admin account: {(_controller.AdminAccount.Length > 0 ? _controller.AdminAccount : "-")}    " +
            $"Listed: {(_controller.IsPublished ? "yes" : "no")}";
        _hosting.Checked = _controller.AllowRemotePlayers;
    }

    /// <summary>Runs a blocking controller call off the UI thread; a returned error is logged and shown.</summary>
    private void Run(Func<string?> work, Action<bool>? done = null)
    {
        UseWaitCursor = true;
        Task.Run(() =>
        {
            string? error;
            try { error = work(); }
            catch (Exception ex) { error = ex.Message; }
            OnUi(() =>
            {
                UseWaitCursor = false;
                if (!string.IsNullOrEmpty(error))
                {
                    Append(error!);
                    MessageBox.Show(this, error, "0G Nova Adventure - Server", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                done?.Invoke(string.IsNullOrEmpty(error));
                RefreshStatus();
            });
        });
    }

    private void OnUi(Action action)
    {
        if (IsDisposed) return;
        if (InvokeRequired) BeginInvoke(action);
        else action();
    }

    private void Append(string line)
    {
        LauncherLog.Write(line);
        OnUi(() => _log.AppendText(line.Replace("\r\n", "\n").Replace("\n", Environment.NewLine) + Environment.NewLine));
    }

    private Button AddButton(string text, int x, int y, Action click)
    {
        var button = new Button
        {
            Text = text,
            Bounds = new Rectangle(x, y, 100, 28),
            FlatStyle = FlatStyle.Flat,
            BackColor = Accent,
            ForeColor = Color.White,
        };
        button.FlatAppearance.BorderSize = 0;
        button.Click += (_, _) => click();
        Controls.Add(button);
        return button;
    }

    private TextBox AddField(string caption, int x, int y, string value)
    {
        Controls.Add(new Label { Text = caption, ForeColor = Muted, Bounds = new Rectangle(x, y, 310, 16) });
        var field = new TextBox
        {
            Text = value,
            Bounds = new Rectangle(x, y + 18, 310, 24),
            BackColor = FieldBack,
            ForeColor = Ink,
            BorderStyle = BorderStyle.FixedSingle,
        };
        Controls.Add(field);
        return field;
    }

    /// <summary>Console output, one log line per written line.</summary>
    private sealed class LogWriter(Action<string> line) : TextWriter
    {
        private readonly StringBuilder _pending = new();

        public override Encoding Encoding => Encoding.UTF8;

        public override void Write(char value)
        {
            lock (_pending)
            {
                if (value == '\r') return;
                if (value != '\n') { _pending.Append(value); return; }
                var text = _pending.ToString();
                _pending.Clear();
                line(text);
            }
        }
    }
}
