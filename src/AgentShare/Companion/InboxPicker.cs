/*
 * A small topmost modal dialog with a preview of the snip, the inboxes by display name and a note
 * field. Returns the inbox picked and the note, or null when the user cancels.
 */
namespace AgentShare.Companion;

internal sealed record InboxPick(InboxDto Inbox, string Note);

internal static class InboxPicker
{
    public static InboxPick? Show(byte[] png, IReadOnlyList<InboxDto> inboxes, string title)
    {
        if (inboxes.Count == 0) return null;
        using var image = Image.FromStream(new MemoryStream(png));
        using var form = new Form
        {
            Text = title,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterScreen,
            ClientSize = new Size(420, 420),
            MinimizeBox = false,
            MaximizeBox = false,
            TopMost = true,
        };
        var preview = new PictureBox { Image = image, SizeMode = PictureBoxSizeMode.Zoom, Left = 12, Top = 12, Width = 396, Height = 180 };
        var list = new ListBox { Left = 12, Top = 200, Width = 396, Height = 120, IntegralHeight = false };
        foreach (var i in inboxes) list.Items.Add(i.DisplayName);
        list.SelectedIndex = 0;
        var noteLabel = new Label { Text = "Note (valgfri):", Left = 12, Top = 328, Width = 396 };
        var note = new TextBox { Left = 12, Top = 350, Width = 396 };
        var ok = new Button { Text = "Send", DialogResult = DialogResult.OK, Left = 252, Top = 384, Width = 75 };
        var cancel = new Button { Text = "Annullér", DialogResult = DialogResult.Cancel, Left = 333, Top = 384, Width = 75 };
        form.Controls.AddRange(new Control[] { preview, list, noteLabel, note, ok, cancel });
        form.AcceptButton = ok;
        form.CancelButton = cancel;
        return form.ShowDialog() == DialogResult.OK && list.SelectedIndex >= 0
            ? new InboxPick(inboxes[list.SelectedIndex], note.Text)
            : null;
    }
}
