/*
 * A modal sign-in form that takes an account name and password, passes them to
 * LauncherAccount.LoginAsync, and closes with an OK result once that call returns no error
 * message. On failure the returned message is shown in red, the button is re-enabled, and the
 * password box is cleared and focused for another try. Enter presses the sign-in button, and
 * Escape closes the form through an off-screen cancel button.
 */
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace VelteDor.Launcher;

/// <summary>
/// Asks for the account the player already uses to play.
/// </summary>
public sealed class LoginDialog : Form
{
    // Colours matching the launcher's own widgets.
    private static readonly Color Backdrop = Color.FromArgb(18, 22, 28);
    private static readonly Color Ink = Color.FromArgb(226, 232, 240);
    private static readonly Color Muted = Color.FromArgb(148, 163, 184);
    private static readonly Color FieldBack = Color.FromArgb(28, 34, 42);
    private static readonly Color Bad = Color.FromArgb(224, 108, 117);

    /// <summary>
    /// A successful sign-in leaves the tokens and name on this account object, and LoginAsync also
    /// saves them to disk.
    /// </summary>
    private readonly LauncherAccount _account;
    private readonly TextBox _username;
    private readonly TextBox _password;
    private readonly Button _signIn;
    private readonly Label _message;

    public LoginDialog(LauncherAccount account)
    {
        _account = account;
        Text = "Sign in";
        AppIcon.Apply(this);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(360, 232);
        BackColor = Backdrop;
        ForeColor = Ink;
        Font = new Font("Segoe UI", 9F);

        var purpose = new Label
        {
            Text = "Your 0G Nova Adventure account - the same one you play with.",
            ForeColor = Muted,
            Location = new Point(16, 14),
            Size = new Size(328, 32),
        };

        _username = Field(new Point(16, 60));
        _password = Field(new Point(16, 108));
        _password.UseSystemPasswordChar = true;

        _signIn = new Button
        {
            Text = "Sign in",
            Location = new Point(16, 156),
            Size = new Size(328, 32),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(0, 122, 138),
            ForeColor = Color.White,
        };
        _signIn.FlatAppearance.BorderSize = 0;
        // LoginAsync catches its own network and parsing errors and returns them as text, so this
        // awaited handler sees a message rather than an exception.
        _signIn.Click += async (_, _) => await SignInAsync();

        // A failed attempt stays on screen instead of vanishing: "wrong password" and
        // "signed in" should not look the same for a second.
        _message = new Label
        {
            ForeColor = Bad,
            Location = new Point(16, 194),
            Size = new Size(328, 30),
        };

        Controls.AddRange(new Control[]
        {
            purpose,
            Caption("Account name", new Point(16, 44)),
            _username,
            Caption("Password", new Point(16, 92)),
            _password,
            _signIn,
            _message,
        });

        // Pressing Enter in either text box clicks Sign in.
        AcceptButton = _signIn;
        // A button placed outside the dialog lets Escape close it without showing a Cancel control;
        // a hidden one can never be clicked, not even by Escape.
        CancelButton = new Button { Location = new Point(-100, -100), TabStop = false };
        Controls.Add((Button)CancelButton);
    }

    private static Label Caption(string text, Point location) => new()
    {
        Text = text,
        ForeColor = Muted,
        Location = location,
        Size = new Size(328, 16),
    };

    private static TextBox Field(Point location) => new()
    {
        Location = location,
        Size = new Size(328, 26),
        BackColor = FieldBack,
        ForeColor = Ink,
        BorderStyle = BorderStyle.FixedSingle,
    };

    private async Task SignInAsync()
    {
        // Disabling the button stops a second click or Enter from starting another login while the
        // first is awaited. It is re-enabled only on failure, because success closes the form.
        _signIn.Enabled = false;
        _message.ForeColor = Muted;
        _message.Text = "Signing in...";

        // The result is null on success and otherwise a message for the player. Blank fields
        // produce a message without any request being sent.
        var error = await _account.LoginAsync(_username.Text, _password.Text);
        if (error is null)
        {
            // OK tells a caller using ShowDialog that the sign-in succeeded.
            DialogResult = DialogResult.OK;
            Close();
            return;
        }

        _message.ForeColor = Bad;
        _message.Text = error;
        _signIn.Enabled = true;
        // Only the password is cleared, so the account name stays for the retry.
        _password.Clear();
        _password.Focus();
    }
}
