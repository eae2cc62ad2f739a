/*
 * A small topmost modal text prompt. Returns the text typed, or null when the user cancels.
 */
namespace AgentShare.Companion;

internal static class Prompt
{
    public static string? Show(string title, string label)
    {
        using var form = new Form
        {
            Text = title,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterScreen,
            ClientSize = new Size(420, 110),
            MinimizeBox = false,
            MaximizeBox = false,
            TopMost = true,
        };
        var text = new Label { Text = label, Left = 12, Top = 12, Width = 396 };
        var input = new TextBox { Left = 12, Top = 38, Width = 396 };
        var ok = new Button { Text = "Send", DialogResult = DialogResult.OK, Left = 252, Top = 72, Width = 75 };
        var cancel = new Button { Text = "Annullér", DialogResult = DialogResult.Cancel, Left = 333, Top = 72, Width = 75 };
        form.Controls.AddRange(new Control[] { text, input, ok, cancel });
        form.AcceptButton = ok;
        form.CancelButton = cancel;
        return form.ShowDialog() == DialogResult.OK ? input.Text : null;
    }
}
