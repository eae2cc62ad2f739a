/*
 * Shows a fixed-size, topmost modal list of agents, one line per agent with a status dot, name and
 * optional role. It returns the Id of the agent the user confirms, or null. Items are added in the
 * same order as the input, so the selected list index maps directly back to an agent.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace AgentShare.Companion;

/// <summary>Simple agent chooser: a small modal list.</summary>
internal static class AgentPicker
{
    /// <summary>
    /// Returns null when the list is empty, when the user cancels, or when nothing is selected.
    /// </summary>
    public static string? Show(IReadOnlyList<AgentDto> agents)
    {
        // This early return also keeps the SelectedIndex = 0 assignment below valid, since setting
        // index 0 on an empty ListBox would throw.
        if (agents.Count == 0) return null;

        // The using declaration disposes the form, and with it the controls added to it, once Show
        // returns.
        using var form = new Form
        {
            Text = "Agent Share — vælg agent",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterScreen,
            ClientSize = new Size(420, 320),
            MinimizeBox = false,
            MaximizeBox = false,
            TopMost = true,
        };

        var label = new Label { Text = "Del med hvilken agent?", Left = 12, Top = 12, Width = 396 };
        var list = new ListBox { Left = 12, Top = 38, Width = 396, Height = 230, IntegralHeight = false };
        foreach (var a in agents)
        {
            // Only "online" and "idle" get a coloured dot. Any other status, including null, gets
            // the white one.
            var dot = a.Status == "online" ? "🟢" : a.Status == "idle" ? "🟡" : "⚪";
            var role = string.IsNullOrEmpty(a.Role) ? "" : $" — {a.Role}";
            list.Items.Add($"{dot} {a.Name}{role}");
        }
        list.SelectedIndex = 0;

        var ok = new Button { Text = "Del", DialogResult = DialogResult.OK, Left = 252, Top = 278, Width = 75 };
        var cancel = new Button { Text = "Annullér", DialogResult = DialogResult.Cancel, Left = 333, Top = 278, Width = 75 };
        form.Controls.AddRange(new Control[] { label, list, ok, cancel });
        // AcceptButton and CancelButton let Enter confirm and Esc cancel.
        form.AcceptButton = ok;
        form.CancelButton = cancel;

        return form.ShowDialog() == DialogResult.OK && list.SelectedIndex >= 0
            ? agents[list.SelectedIndex].Id
            : null;
    }
}
