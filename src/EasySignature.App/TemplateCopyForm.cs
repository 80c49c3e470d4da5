using EasySignature.Core;

namespace EasySignature.App;

internal sealed record TemplateCopyRequest(string SourceName, string TargetName);

/// <summary>
/// Chooses the template to copy and the new name. Guided creation offers the names the resolver
/// assigns by: a user's Loginname or a department of the users.
/// </summary>
internal sealed class TemplateCopyForm : Form
{
    private readonly TemplateRepository repository;
    private readonly ComboBox source = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 420, AccessibleName = "Vorlage als Grundlage", Name = "SourceTemplate" };
    /// <summary>
    /// DropDown rather than DropDownList, so a name of one's own can be typed in addition to the
    /// suggestions.
    /// </summary>
    private readonly ComboBox target = new() { DropDownStyle = ComboBoxStyle.DropDown, Width = 420, AccessibleName = "Name der neuen Vorlage", Name = "TargetName" };
    private readonly Label error = Theme.Label("", 9, color: Color.FromArgb(159, 52, 45));

    /// <summary>
    /// Null unless the dialog was confirmed with a valid new name.
    /// </summary>
    public TemplateCopyRequest? Request { get; private set; }

    public TemplateCopyForm(TemplateRepository repository, IReadOnlyList<UserSignatureData> users, string sourceName, bool guidedCreation)
    {
        this.repository = repository;
        Text = guidedCreation ? "Vorlage erstellen" : "Vorlage kopieren";
        Font = new("Segoe UI", 10);
        ForeColor = Theme.Ink;
        BackColor = Theme.Canvas;
        AutoScaleDimensions = new(96, 96);
        AutoScaleMode = AutoScaleMode.Dpi;
        Size = new(620, 480);
        MinimumSize = new(520, 420);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;
        Padding = new(24);

        var templates = repository.List();
        foreach (var template in templates) source.Items.Add(template);
        // Falls back to the first template when sourceName matches none. With no templates at all
        // the selection is null, and Accept rejects that.
        source.SelectedItem = templates.FirstOrDefault(t => t.Name.Equals(sourceName, StringComparison.OrdinalIgnoreCase)) ?? templates.FirstOrDefault();
        if (guidedCreation)
        {
            // The resolver picks a folder by Loginname first, then by department; names that
            // already have a template are left out.
            var names = users.Where(u => !UserFields.IsEmpty(u)).Select(u => u.DisplayName)
                .Concat(users.Select(u => u.Department))
                .Where(n => !string.IsNullOrWhiteSpace(n) && !templates.Any(t => t.Name.Equals(n, StringComparison.OrdinalIgnoreCase)))
                .Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.CurrentCultureIgnoreCase);
            foreach (var name in names) target.Items.Add(name);
        }

        var accept = Theme.Button(guidedCreation ? "Erstellen" : "Kopieren", (_, _) => Accept(), true);
        var cancel = Theme.Button("Abbrechen", (_, _) => DialogResult = DialogResult.Cancel);
        cancel.DialogResult = DialogResult.Cancel;
        AcceptButton = accept;
        CancelButton = cancel;
        Controls.Add(Theme.Stack(
            (Theme.Label(Text, 18, true), SizeType.AutoSize, 0),
            (Theme.Label(guidedCreation
                ? "Der Ordnername entscheidet die Zuordnung: Benutzer (Loginname) → Abteilung → Standard."
                : "Die gewählte Vorlage wird mit allen Formaten und Bildern unter neuem Namen kopiert.", 9, color: Theme.Muted), SizeType.AutoSize, 0),
            (Theme.Label("Grundlage", 10, true), SizeType.AutoSize, 0),
            (source, SizeType.AutoSize, 0),
            (Theme.Label(guidedCreation ? "Loginname, Abteilung oder eigener Name" : "Neuer Name", 10, true), SizeType.AutoSize, 0),
            (target, SizeType.AutoSize, 0),
            (error, SizeType.Percent, 100),
            (Theme.Flow(accept, cancel), SizeType.AutoSize, 0)));
    }

    /// <summary>
    /// The dialog closes only with a template to copy and a valid name that no template has yet.
    /// </summary>
    private void Accept()
    {
        try
        {
            var name = target.Text.Trim();
            if (source.SelectedItem is not TemplateInfo template) throw new InvalidDataException("Bitte eine Vorlage als Grundlage auswählen.");
            TemplateRepository.ValidateName(name);
            // Besides the listed templates, any file or folder of that name under the root also
            // counts as taken, because the copy would collide with it.
            if (repository.List().Any(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) ||
                File.Exists(Path.Combine(repository.RootDirectory, name)) || Directory.Exists(Path.Combine(repository.RootDirectory, name)))
                throw new InvalidDataException($"Eine Vorlage mit dem Namen „{name}“ ist bereits vorhanden.");
            Request = new TemplateCopyRequest(template.Name, name);
            DialogResult = DialogResult.OK;
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException)
        {
            error.Text = exception.Message;
        }
    }
}
