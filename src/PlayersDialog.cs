/*
 * Shows the host a list of player rows and lets them give one of them a rank from a fixed
 * drop-down. The constructor wraps each row in PlayerItem so the list can show a formatted line
 * while still holding the row. ApplyRank sends the selected row's account id and the chosen role
 * to ServerController.SetRole. A failed change shows the error and leaves the dialog open; a
 * successful one confirms it and closes the dialog.
 */
using VelteDor.Shared.Protocol;

namespace VelteDor.Launcher;

/// <summary>
/// Lets the host look up a player and change their rank.
/// </summary>
public sealed class PlayersDialog : Form
{
    private readonly ServerController _controller;
    private readonly ListBox _list = new();
    private readonly ComboBox _roles = new();

    public PlayersDialog(List<DatabaseSetup.PlayerRow> players, ServerController controller)
    {
        _controller = controller;

        Text = "Players and ranks";
        AppIcon.Apply(this);
        ClientSize = new Size(460, 340);
        BackColor = Color.FromArgb(18, 22, 30);
        ForeColor = Color.FromArgb(232, 238, 245);
        Font = new Font("Segoe UI", 9.5f);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;

        var note = new Label
        {
            Text       = "Ranks apply to THIS server only. They grant nothing anywhere else.",
            ForeColor  = Color.FromArgb(150, 163, 180),
            AutoSize   = true,
            Location   = new Point(12, 10)
        };

        _list.SetBounds(12, 34, 436, 216);
        _list.BackColor = Color.FromArgb(13, 17, 23);
        _list.ForeColor = Color.FromArgb(232, 238, 245);
        _list.BorderStyle = BorderStyle.FixedSingle;
        // Consolas is monospaced, so the 24-character padding in PlayerItem.ToString lines the
        // rank column up across rows.
        _list.Font = new Font("Consolas", 9.5f);
        // Rows are wrapped rather than added directly, so SelectedItem gives back the full row,
        // including AccountId, and not just its display text.
        foreach (var p in players)
            _list.Items.Add(new PlayerItem(p));

        _roles.SetBounds(12, 262, 200, 24);
        _roles.DropDownStyle = ComboBoxStyle.DropDownList;
        _roles.BackColor = Color.FromArgb(28, 34, 45);
        _roles.ForeColor = Color.FromArgb(232, 238, 245);
        _roles.Items.AddRange(new object[]
        {
            UserRole.Player, UserRole.Moderator, UserRole.Admin, UserRole.Owner,
            UserRole.Banned, UserRole.Builder, UserRole.Curator, UserRole.Compliance
        });
        // Preselecting index 0 (Player) in a DropDownList, which accepts no free text, keeps
        // SelectedItem non-null; the null-forgiving cast in ApplyRank relies on that.
        _roles.SelectedIndex = 0;

        var apply = new Button
        {
            Text = "Apply rank", Size = new Size(110, 26), Location = new Point(222, 261),
            FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(0, 189, 212),
            ForeColor = Color.FromArgb(8, 14, 20)
        };
        apply.FlatAppearance.BorderSize = 0;
        apply.Click += (_, _) => ApplyRank();

        var close = new Button
        {
            Text = "Close", Size = new Size(100, 26), Location = new Point(348, 261),
            FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(38, 46, 60),
            ForeColor = Color.FromArgb(232, 238, 245)
        };
        close.Click += (_, _) => Close();

        var hint = new Label
        {
            Text      = "A rank change takes effect the next time that player connects.",
            ForeColor = Color.FromArgb(150, 163, 180),
            AutoSize  = true,
            Location  = new Point(12, 298)
        };

        Controls.AddRange(new Control[] { note, _list, _roles, apply, close, hint });
    }

    private void ApplyRank()
    {
        // With no selection, SelectedItem is null, the pattern fails, and nothing reaches the
        // controller.
        if (_list.SelectedItem is not PlayerItem item)
        {
            MessageBox.Show(this, "Pick a player first.", "Players and ranks",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var role = (UserRole)_roles.SelectedItem!;
        // On failure, the controller's error text is shown as given and the dialog stays open, so
        // the host can choose a different player or rank and try again.
        if (!_controller.SetRole(item.Row.AccountId, role, out var error))
        {
            MessageBox.Show(this, error, "Could not change the rank",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        MessageBox.Show(this, $"{item.Row.Username} is now {role}.\r\n\r\nIt takes effect the next time they connect.",
            "Rank changed", MessageBoxButtons.OK, MessageBoxIcon.Information);
        Close();
    }

    private sealed class PlayerItem
    {
        public DatabaseSetup.PlayerRow Row { get; }
        public PlayerItem(DatabaseSetup.PlayerRow row) => Row = row;

        /// <summary>
        /// The username is left-aligned in 24 characters, so "ana" is followed by 21 spaces and
        /// then the role. Longer names are not cut, so their role appears further right.
        /// </summary>
        public override string ToString() => $"{Row.Username,-24} {Row.Role}";
    }
}
