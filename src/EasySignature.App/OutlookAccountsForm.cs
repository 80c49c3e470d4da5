using EasySignature.Core;

namespace EasySignature.App;

/// <summary>
/// Read-only view of a plan for Outlook's accounts: each account with the signatures for new
/// messages and replies, the plan's notes and the complete local signatures.
/// </summary>
internal sealed class OutlookAccountsForm : Form
{
    public OutlookAccountsForm(OutlookSignaturePlan plan)
    {
        Text = "Outlook-Konten prüfen";
        Font = new("Segoe UI", 10);
        ForeColor = Theme.Ink;
        BackColor = Theme.Canvas;
        AutoScaleDimensions = new(96, 96);
        AutoScaleMode = AutoScaleMode.Dpi;
        Size = new(1000, 700);
        MinimumSize = new(700, 500);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        Padding = new(24);

        var accounts = Theme.Grid(true);
        accounts.Name = "Accounts";
        // The columns are not sortable, so the rows keep the order of plan.Accounts.
        foreach (var (name, caption, width) in new[] { ("Profile", "Profil", 140), ("Address", "E-Mailadresse", 230), ("New", "Neue Nachrichten", 200), ("Reply", "Antworten/Weiterleitungen", 200), ("Managed", "Verwaltet", 90) })
            accounts.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = caption, Width = width, SortMode = DataGridViewColumnSortMode.NotSortable });
        foreach (var assignment in plan.Accounts)
            accounts.Rows.Add(assignment.Account.ProfileName, assignment.Account.EmailAddress, assignment.NewSignature ?? "–",
                assignment.ReplySignature ?? "–", assignment.IsManaged ? "Ja" : "Nein");
        // Materialized once because it is used both for the count and for the join.
        var messages = plan.Messages.ToArray();
        var notes = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            Dock = DockStyle.Fill,
            ScrollBars = ScrollBars.Vertical,
            BackColor = Color.White,
            Name = "Messages",
            Text = string.Join(Environment.NewLine, messages.Length == 0 ? ["Keine Hinweise."] : messages)
                + Environment.NewLine + Environment.NewLine + "Lokale Signaturen: "
                + (plan.AvailableSignatures.Count == 0 ? "keine" : string.Join(", ", plan.AvailableSignatures))
        };
        var close = Theme.Button("Schließen", (_, _) => Close(), true);
        // Together with CancelButton this lets Escape close the view.
        close.DialogResult = DialogResult.Cancel;
        CancelButton = close;
        Controls.Add(Theme.Stack(
            (Theme.Label(plan.Accounts.Count == 0 ? "Keine Outlook-Konten gefunden." : $"{plan.Accounts.Count} Outlook-Konten", 15, true), SizeType.AutoSize, 0),
            (accounts, SizeType.Percent, 60),
            (Theme.Label("Hinweise", 11, true), SizeType.AutoSize, 0),
            (notes, SizeType.Percent, 40),
            (Theme.Flow(close), SizeType.AutoSize, 0)));
    }
}
