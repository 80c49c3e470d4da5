using System.IO;

namespace EasySignature.App;

/// <summary>
/// Lists each start parameter with what it does and a sample command line, and the arguments of
/// the current start. Shown on the settings tab "Startparameter" and by the Help command.
/// </summary>
internal sealed class StartParametersPage : UserControl
{
    /// <summary>
    /// This order is the order of the text on the settings tab and in the Help view, which share
    /// this list.
    /// </summary>
    internal static readonly IReadOnlyList<(ApplicationCommand Command, string Description)> Commands =
    [
        (ApplicationCommand.Manage, "Öffnet die Verwaltung. Gilt auch ohne Startparameter."),
        (ApplicationCommand.Run, "Erstellt die Signaturen des angemeldeten Benutzers und trägt sie in Outlook ein, z. B. im Anmeldeskript."),
        (ApplicationCommand.RefreshDirectory, "Liest die ausgewählten Benutzer anhand ihrer SID neu aus dem Active Directory und speichert sie."),
        (ApplicationCommand.CheckOutlook, "Zeigt die Outlook-Konten mit der geplanten Signaturzuordnung."),
        (ApplicationCommand.CurrentUser, "Zeigt Namen und SID des angemeldeten Windows-Benutzers zum Eintragen in die Benutzerliste."),
        (ApplicationCommand.Help, "Zeigt diese Übersicht der Startparameter."),
        (ApplicationCommand.OnlineHelp, "Öffnet die Hilfe zum Programm.")
    ];

    public StartParametersPage(string applicationDirectory, IReadOnlyList<string> startupArguments)
    {
        Dock = DockStyle.Fill;
        BackColor = Theme.Canvas;
        // The sample command is quoted so that a directory containing spaces stays a single
        // argument.
        var executable = Path.Combine(applicationDirectory, "EasySignature.exe");
        // Each command gives four lines. For Run these are "/Run", the indented description, the
        // indented quoted executable followed by "/Run", and an empty separator line.
        var lines = Commands.SelectMany(entry => new[]
        {
            "/" + entry.Command,
            "    " + entry.Description,
            "    \"" + executable + "\" /" + entry.Command,
            ""
        });
        var list = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            Dock = DockStyle.Fill,
            ScrollBars = ScrollBars.Vertical,
            BorderStyle = BorderStyle.None,
            BackColor = Color.White,
            Font = new Font("Consolas", 10),
            Name = "StartParameters",
            Text = string.Join(Environment.NewLine, lines)
        };
        var card = new Card();
        card.Controls.Add(Theme.Stack(
            (Theme.Label("Startparameter", 15, true), SizeType.AutoSize, 0),
            (Theme.Label("Groß- und Kleinschreibung spielt keine Rolle. Ein Befehl ohne Schrägstrich wird ebenso erkannt.", 9, color: Theme.Muted), SizeType.AutoSize, 0),
            (list, SizeType.Percent, 100),
            (Theme.Label("Aktueller Start: " + (startupArguments.Count == 0 ? "ohne Startparameter" : string.Join(" ", startupArguments)), 10, true), SizeType.AutoSize, 0)));
        Controls.Add(card);
    }
}
