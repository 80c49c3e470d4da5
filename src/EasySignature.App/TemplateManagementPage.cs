/*
 * Provides a WinForms page for editing signature templates from a TemplateRepository, with a
 * template list on the left and an editor on the right whose three tabs hold the RTF, HTML-source
 * and TXT files. Only one template/format pair is loaded at a time: LoadCurrent fills the matching
 * editor and records a baseline, and MarkDirty compares the editor's current content with that
 * baseline to set `dirty`. Switching template or tab, reloading, copying and opening externally
 * all call ConfirmPendingChanges first, so unsaved edits are saved, discarded or the action is
 * cancelled. The `changing` flag stops event handlers while the code itself changes the list, tabs
 * or editors, and `formattingSelection` does the same for font work in the RTF editor. Actions run
 * through Run, which sends exceptions to Error for the status callback and a message box.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using EasySignature.Core;
using EasySignature.Windows;

namespace EasySignature.App;

/// <summary>
/// Page control that owns the list, the editors and the toolbars; the host passes in the
/// repository, a user source and a status callback, and listens to TemplatesChanged.
/// </summary>
public sealed class TemplateManagementPage : UserControl
{
    private readonly TemplateRepository repository;
    /// <summary>
    /// Called again on every assignment refresh, copy dialog and preview, so the page always works
    /// with the host's current user list.
    /// </summary>
    private readonly Func<IReadOnlyList<UserSignatureData>> getUsers;
    /// <summary>
    /// Status sink: the bool is true for errors, as in Error and failed loads, and false for plain
    /// progress messages.
    /// </summary>
    private readonly Action<string, bool> report;
    /// <summary>
    /// Items are TemplateInfo objects painted by DrawTemplate; any other item type is skipped when
    /// drawing.
    /// </summary>
    private readonly ListBox templateList = new() { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, DrawMode = DrawMode.OwnerDrawFixed, IntegralHeight = false, AccessibleName = "Vorlagen" };
    private readonly TabControl formats = new() { Dock = DockStyle.Fill, AccessibleName = "Vorlagenformat" };
    /// <summary>
    /// MaxLength is raised to int.MaxValue so large RTF templates, for example ones with embedded
    /// images, are not cut off by the default limit.
    /// </summary>
    private readonly RichTextBox rich = new() { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, BackColor = Color.White, HideSelection = false, DetectUrls = false, AcceptsTab = true, MaxLength = int.MaxValue, AccessibleName = "RTF-Editor", Name = "RtfEditor" };
    private readonly TextBox html = SourceEditor("HTML-Quelltext", false);
    private readonly TextBox text = SourceEditor("TXT-Editor", true);
    private readonly Label heading = Theme.Label("Keine Vorlage ausgewählt", 15, true);
    private readonly Label notice = Theme.Label("", 9, color: Theme.Muted);
    private readonly Label listStatus = Theme.Label("", 9, color: Theme.Muted);
    private readonly Label assignment = Theme.Label("", 9, color: Theme.Muted);
    private readonly FlowLayoutPanel formatting = Theme.Flow();
    private readonly ComboBox fontName = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 165, AccessibleName = "Schriftart" };
    private readonly ComboBox fontSize = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 65, AccessibleName = "Schriftgröße" };
    private readonly ComboBox placeholders = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 225, AccessibleName = "Platzhalter" };
    private readonly Button copy;
    private readonly Button save;
    private readonly Button discard;
    private readonly Button preview;
    private readonly Button external;
    private readonly Button insert;
    private readonly Button condition;
    private readonly Button insertImage;
    private readonly Button embedImages;
    private readonly ToolTip tooltips = new();
    /// <summary>
    /// The file loaded for the selected template and format, or null when nothing is selected or
    /// loading failed; most editing actions do nothing while it is null.
    /// </summary>
    private TemplateDocument? document;
    private string? selectedName;
    /// <summary>
    /// Set from the tab index by a cast, so the order of the AddFormat calls must match the numeric
    /// values of TemplateFormat.
    /// </summary>
    private TemplateFormat selectedFormat = TemplateFormat.Rtf;
    /// <summary>
    /// Editor content captured right after a load or save; `dirty` is true exactly when
    /// EditorContent differs from this string.
    /// </summary>
    private string baseline = "";
    /// <summary>
    /// True while the code changes the list selection, tabs or editor text itself, so that
    /// SelectTemplate, the tab handlers, MarkDirty and UpdateFormatting ignore the events this
    /// raises.
    /// </summary>
    private bool changing;
    /// <summary>
    /// True while TransformFont moves the selection or UpdateFormatting sets the font combos, so
    /// the combo handlers don't re-apply a font and MarkDirty skips the intermediate states.
    /// </summary>
    private bool formattingSelection;
    private bool dirty;
    /// <summary>
    /// Lets EnsureLoaded read the list from disk only on its first call.
    /// </summary>
    private bool initialized;
    private string defaultTemplateName = "default";

    /// <summary>
    /// Raised after each ReloadTemplates that got past the unsaved-changes prompt, including the
    /// reload after a copy.
    /// </summary>
    public event EventHandler? TemplatesChanged;

    /// <summary>
    /// Hidden from designer serialization; the setter invalidates the list so the " · Standard"
    /// marker moves to the new default right away.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string DefaultTemplateName
    {
        get => defaultTemplateName;
        set
        {
            defaultTemplateName = value;
            templateList.Invalidate();
        }
    }

    /// <summary>
    /// Builds the whole layout once. The editors stay read-only and the actions stay disabled until
    /// ReloadTemplates or LoadCurrent sets a document.
    /// </summary>
    public TemplateManagementPage(TemplateRepository repository, Func<IReadOnlyList<UserSignatureData>> getUsers, Action<string, bool> report)
    {
        this.repository = repository;
        this.getUsers = getUsers;
        this.report = report;
        Dock = DockStyle.Fill;
        Margin = Padding.Empty;
        BackColor = Theme.Canvas;
        AutoScaleMode = AutoScaleMode.Inherit;

        // Most button handlers go through Run, so an exception from the repository or a dialog is
        // reported instead of escaping the click event.
        copy = Theme.Button("Vorlage kopieren", (_, _) => Run(() => CopyTemplate(false)));
        var create = Theme.Button("Vorlage erstellen", (_, _) => Run(() => CopyTemplate(true)), true);
        // Opens the repository root when no template is selected, otherwise that template's
        // folder.
        var folder = Theme.Button("Ordner öffnen", (_, _) => Run(() => Program.OpenLink(selectedName is null ? repository.RootDirectory : repository.GetDirectoryPath(selectedName))));
        var reload = Theme.Button("Neu laden", (_, _) => Run(() => ReloadTemplates()));
        // Not wrapped in Run because TrySave catches and reports its own exceptions.
        save = Theme.Button("Speichern", (_, _) => TrySave(), true);
        // ConfirmPendingChanges prompts for the current edit; the following LoadCurrent then
        // reloads the file from disk, so the editor ends up showing the stored version.
        discard = Theme.Button("Verwerfen", (_, _) => Run(() => { if (ConfirmPendingChanges()) LoadCurrent(); }));
        preview = Theme.Button("Vorschau", (_, _) => Run(ShowPreview));
        external = Theme.Button("Extern öffnen", (_, _) => Run(OpenExternal));
        insert = Theme.Button("Einfügen", (_, _) => InsertPlaceholder());
        insert.MinimumSize = new Size(96, 36);
        insert.Padding = new Padding(10, 6, 10, 6);
        condition = Theme.Button("Wenn gefüllt", (_, _) => Run(InsertCondition));
        condition.MinimumSize = new Size(120, 36);
        condition.Padding = new Padding(10, 6, 10, 6);
        insertImage = Theme.Button("Bild einfügen …", (_, _) => Run(InsertImage));
        embedImages = Theme.Button("Bildverweise einbetten …", (_, _) => Run(EmbedImages));
        insertImage.Name = "InsertImage";
        embedImages.Name = "EmbedImages";
        foreach (var imageAction in new[] { insertImage, embedImages })
        {
            imageAction.MinimumSize = new Size(112, 36);
            imageAction.Padding = new Padding(10, 6, 10, 6);
            imageAction.Margin = new Padding(0, 0, 8, 8);
        }
        tooltips.SetToolTip(condition, "Markierten Text nur anzeigen, wenn das gewählte Feld ausgefüllt ist. Ohne Markierung wird eine Beispielzeile eingefügt.");
        tooltips.SetToolTip(placeholders, "Feld für einen Platzhalter oder eine Bedingung auswählen.");
        foreach (var action in new[] { copy, folder, reload, save, discard, preview, external, insert, condition })
            action.Name = action.Text;

        // Rows are three font heights plus 12 pixels tall; with a 15-pixel font that is 57 pixels,
        // enough for the name line and the format line DrawTemplate draws starting 6 pixels down.
        templateList.ItemHeight = Font.Height * 3 + 12;
        templateList.DrawItem += DrawTemplate;
        // Recomputes the row height with the same formula when the list font changes, for example
        // after DPI scaling.
        templateList.FontChanged += (_, _) => templateList.ItemHeight = templateList.Font.Height * 3 + 12;
        templateList.SelectedIndexChanged += (_, _) => Run(SelectTemplate);
        var listCard = new Card { Padding = new Padding(16) };
        listCard.Controls.Add(Theme.Stack(
            (Theme.Label("Vorlagen", 12, true), SizeType.Absolute, 35),
            (templateList, SizeType.Percent, 100),
            (listStatus, SizeType.AutoSize, 0),
            (assignment, SizeType.AutoSize, 0),
            (Theme.Label("Zuordnung nach Ordnername:\nBenutzer → Abteilung → Standard", 9, color: Theme.Muted), SizeType.Absolute, 55)));
        // Limits the assignment label to the card's inner width, but never below 80 pixels, so
        // long user lists wrap instead of widening the column.
        listCard.SizeChanged += (_, _) => assignment.MaximumSize = new Size(Math.Max(80, listCard.ClientSize.Width - listCard.Padding.Horizontal), 0);

        BuildFormatting();
        AddFormat("RTF", rich);
        AddFormat("HTML-Quelltext", html);
        AddFormat("TXT", text);
        // Cancelling the prompt cancels the tab switch. The check is skipped while `changing`, so
        // tab changes made by the code itself are not blocked.
        formats.Selecting += (_, e) => { if (!changing && !ConfirmPendingChanges()) e.Cancel = true; };
        formats.SelectedIndexChanged += (_, _) =>
        {
            if (changing) return;
            // Direct cast from tab index: RTF is tab 0, HTML source tab 1, TXT tab 2, in the order
            // of the AddFormat calls.
            selectedFormat = (TemplateFormat)formats.SelectedIndex;
            LoadCurrent();
        };
        // All editor changes go to MarkDirty, which compares full content. So formatting-only RTF
        // edits that raise SelectionChanged or ModifiedChanged also count as changes.
        rich.TextChanged += (_, _) => MarkDirty();
        rich.SelectionChanged += (_, _) => { UpdateFormatting(); MarkDirty(); };
        rich.ModifiedChanged += (_, _) => MarkDirty();
        html.TextChanged += (_, _) => MarkDirty();
        text.TextChanged += (_, _) => MarkDirty();

        // Builds one placeholder per user field except Sid and DisplayName. The token is the
        // property name in upper case inside braces, for example Position gives "{POSITION}"; the
        // five listed names map to their tokens explicitly.
        foreach (var field in UserFields.All.Where(f => f.PropertyName is not ("Sid" or "DisplayName")))
        {
            var token = field.PropertyName switch
            {
                "PhoneNumber" => "PHONENUMBER",
                "EmailAddress" => "EMAILADDRESS",
                "MobileNumber" => "MOBILENUMBER",
                "FaxNumber" => "FAXNUMBER",
                "PostalCode" => "POSTALCODE",
                _ => field.PropertyName.ToUpperInvariant()
            };
            placeholders.Items.Add(new PlaceholderChoice(field.Caption, "{" + token + "}"));
        }
        // Selecting index 0 needs UserFields.All to contain at least one field besides Sid and
        // DisplayName; otherwise this assignment throws.
        placeholders.SelectedIndex = 0;

        var editorCard = new Card { Padding = new Padding(18) };
        var headerLayout = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
        headerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        headerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        headerLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        heading.AutoSize = false;
        heading.AutoEllipsis = true;
        heading.Dock = DockStyle.Fill;
        heading.MinimumSize = new Size(40, 36);
        headerLayout.Controls.Add(heading, 0, 0);
        headerLayout.Controls.Add(Theme.Flow(insertImage, embedImages), 1, 0);
        editorCard.Controls.Add(Theme.Stack(
            (headerLayout, SizeType.AutoSize, 0),
            (formatting, SizeType.AutoSize, 0),
            (formats, SizeType.Percent, 100),
            (Theme.Flow(placeholders, insert, condition), SizeType.AutoSize, 0),
            (Theme.Flow(save, discard, preview, external), SizeType.AutoSize, 0),
            (notice, SizeType.AutoSize, 0)));
        // Applies the same 80-pixel minimum width clamp to the heading and the notice inside the
        // editor card.
        editorCard.SizeChanged += (_, _) => { heading.MaximumSize = notice.MaximumSize = new Size(Math.Max(80, editorCard.ClientSize.Width - editorCard.Padding.Horizontal), 0); };

        var content = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220));
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        content.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        content.Controls.Add(listCard, 0, 0);
        content.Controls.Add(editorCard, 1, 0);
        Controls.Add(Theme.Stack(
            (Theme.Flow(create, copy, folder, reload), SizeType.AutoSize, 0),
            (content, SizeType.Percent, 100)));
        // Sets the initial state before any template is loaded: heading "Keine Vorlage
        // ausgewählt", editors read-only, copy disabled.
        UpdateActions();
    }

    /// <summary>
    /// Safe to call each time the page is shown: the first call loads the list, and later calls
    /// only recount assigned users, since the user list may have changed.
    /// </summary>
    public void EnsureLoaded()
    {
        if (!initialized)
            ReloadTemplates();
        else
            UpdateAssignment();
    }

    /// <summary>
    /// Selection order: the given name, then the current selection, then the default name, each
    /// compared without case. If that name is not on disk, the first template is used. For example,
    /// if the current template "Vertrieb" was deleted, the first listed template is selected, not
    /// the default.
    /// </summary>
    public void ReloadTemplates(string? selectName = null)
    {
        if (!ConfirmPendingChanges()) return;
        var templates = repository.List();
        string? desired = selectName ?? selectedName ?? DefaultTemplateName;
        // `changing` keeps the Items and SelectedItem changes below from running SelectTemplate;
        // LoadCurrent runs once, after the finally block.
        changing = true;
        try
        {
            templateList.Items.Clear();
            foreach (var template in templates) templateList.Items.Add(template);
            var selected = templates.FirstOrDefault(t => t.Name.Equals(desired, StringComparison.OrdinalIgnoreCase)) ?? templates.FirstOrDefault();
            templateList.SelectedItem = selected;
            selectedName = selected?.Name;
            listStatus.Text = templates.Count == 0 ? "Keine Vorlagen vorhanden." : $"{templates.Count} Vorlagen";
            initialized = true;
        }
        finally { changing = false; }
        LoadCurrent();
        TemplatesChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Returns true when the caller may go on. Yes saves and returns TrySave's result, so a failed
    /// save keeps the edit and blocks the action. No discards by reloading the file. Any other
    /// answer returns false.
    /// </summary>
    public bool ConfirmPendingChanges()
    {
        if (!dirty) return true;
        var result = AppDialogs.Unsaved(this, $"Die {TemplateFormats.Extension(selectedFormat)}-Datei der Vorlage „{selectedName}“ wurde geändert.");
        if (result == DialogResult.Yes) return TrySave();
        if (result != DialogResult.No) return false;
        LoadCurrent();
        return true;
    }

    /// <summary>
    /// Handler for list selection changes made by the user.
    /// </summary>
    private void SelectTemplate()
    {
        if (changing) return;
        // The new selection is read before the prompt, because the prompt may reset the list.
        var selected = (templateList.SelectedItem as TemplateInfo)?.Name;
        if (!ConfirmPendingChanges())
        {
            // On cancel, selects the previous template again by exact name, with `changing` set so
            // this handler does not run again.
            changing = true;
            try { templateList.SelectedItem = templateList.Items.Cast<TemplateInfo>().FirstOrDefault(t => t.Name == selectedName); }
            finally { changing = false; }
            return;
        }

        selectedName = selected;
        LoadCurrent();
    }

    /// <summary>
    /// Always resets document, dirty flag and all three editors before loading, so a failed load
    /// leaves empty, read-only editors and never stale text from another format.
    /// </summary>
    private void LoadCurrent()
    {
        changing = true;
        document = null;
        dirty = false;
        rich.Clear();
        html.Clear();
        text.Clear();
        notice.ForeColor = Theme.Muted;
        try
        {
            // The return inside try still runs the finally block, so the actions and labels update
            // for the "nothing selected" state.
            if (selectedName is null) { notice.Text = "Eine Vorlage in der Liste auswählen."; return; }
            document = repository.Load(selectedName, selectedFormat);
            if (selectedFormat == TemplateFormat.Rtf)
                rich.Rtf = document.Content;
            else
                ActiveTextEditor.Text = document.Content;
            // The baseline is the editor's own serialization, not the file text. For RTF the
            // control rewrites the markup, so comparing with the raw file would mark a freshly
            // loaded document as changed.
            baseline = EditorContent;
            rich.Modified = false;
            notice.Text = "";
            report($"Bearbeitet wird ausschließlich {selectedName}/{document.FileName} · Andere Formate bleiben separat", false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            document = null;
            rich.Clear();
            html.Clear();
            text.Clear();
            notice.Text = ex is FileNotFoundException or DirectoryNotFoundException
                ? "Das Format " + TemplateFormats.Extension(selectedFormat) + " fehlt. Bitte ein vorhandenes Format wählen oder die Datei extern ergänzen."
                : "Dieses Format konnte nicht geladen werden: " + ex.Message;
            notice.ForeColor = Color.FromArgb(159, 52, 45);
            report(notice.Text, true);
        }
        finally { changing = false; UpdateActions(); UpdateFormatting(); UpdateAssignment(); }
    }

    /// <summary>
    /// For non-RTF formats: the HTML source box for Html, the TXT box otherwise.
    /// </summary>
    private TextBox ActiveTextEditor => selectedFormat == TemplateFormat.Html ? html : text;
    /// <summary>
    /// The text that dirty checking and saving use: RTF markup for the RTF tab, plain text for the
    /// other two.
    /// </summary>
    private string EditorContent => selectedFormat == TemplateFormat.Rtf ? rich.Rtf ?? "" : ActiveTextEditor.Text;

    /// <summary>
    /// Recomputes `dirty` by comparing with the baseline rather than setting it, so undoing back to
    /// the loaded content clears the unsaved marker.
    /// </summary>
    private void MarkDirty()
    {
        if (changing || formattingSelection || document is null) return;
        dirty = EditorContent != baseline;
        UpdateActions();
    }

    /// <summary>
    /// Derives every button's state and the heading from document, dirty and selectedFormat. Call
    /// it after any change to them.
    /// </summary>
    private void UpdateActions()
    {
        bool hasDocument = document is not null;
        // Uses the file name from the loaded document. When loading failed it uses the template
        // name plus the format's extension, and it appends " · Ungespeichert" while dirty.
        heading.Text = selectedName is null ? "Keine Vorlage ausgewählt" : (document?.FileName ?? selectedName + TemplateFormats.Extension(selectedFormat)) + (dirty ? " · Ungespeichert" : "");
        notice.Visible = notice.Text.Length > 0;
        rich.ReadOnly = html.ReadOnly = text.ReadOnly = !hasDocument;
        bool rtfFormat = selectedFormat == TemplateFormat.Rtf;
        formatting.Enabled = hasDocument && rtfFormat;
        formatting.Visible = rtfFormat;
        save.Enabled = discard.Enabled = hasDocument && dirty;
        preview.Enabled = hasDocument;
        // Images only apply to RTF and HTML, and embedding references only to HTML, so those
        // buttons are hidden as well as disabled for the other formats.
        insertImage.Enabled = hasDocument && selectedFormat != TemplateFormat.Text;
        embedImages.Enabled = hasDocument && selectedFormat == TemplateFormat.Html;
        insertImage.Visible = selectedFormat != TemplateFormat.Text;
        embedImages.Visible = selectedFormat == TemplateFormat.Html;
        external.Enabled = hasDocument;
        insert.Enabled = condition.Enabled = placeholders.Enabled = hasDocument;
        copy.Enabled = selectedName is not null;
    }

    /// <summary>
    /// Returns true when nothing is left unsaved. Any exception from condition validation or the
    /// repository is shown through Error and returns false, with `dirty` left set.
    /// </summary>
    private bool TrySave()
    {
        if (document is null) return false;
        if (!dirty) return true;
        try
        {
            // For RTF, condition markers are checked in the plain text (rich.Text), so RTF control
            // words in the markup do not interfere with the check.
            TemplateConditions.Validate(selectedFormat == TemplateFormat.Rtf ? rich.Text : ActiveTextEditor.Text);
            var result = repository.Save(document, EditorContent);
            // Keeps the document returned by the repository, so later saves use its current state.
            document = result.Document;
            baseline = EditorContent;
            dirty = false;
            UpdateActions();
            notice.Text = "";
            notice.Visible = false;
            report("Vorlage gespeichert · Sicherung unter Backups/Templates · Andere Formate unverändert", false);
            return true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { Error(ex); return false; }
    }

    /// <summary>
    /// `guidedCreation` is passed to the dialog unchanged; both buttons copy an existing template.
    /// The current template, or the default name, is offered as the source. After the copy the list
    /// reloads with the new template selected.
    /// </summary>
    private void CopyTemplate(bool guidedCreation)
    {
        if (!ConfirmPendingChanges()) return;
        using var dialog = new TemplateCopyForm(repository, getUsers(), selectedName ?? DefaultTemplateName, guidedCreation);
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Request is not { } request) return;

        repository.Copy(request.SourceName, request.TargetName);
        ReloadTemplates(request.TargetName);
        report($"Vorlage „{request.TargetName}“ erstellt · Zuordnung nach Benutzer → Abteilung → Standard", false);
    }

    /// <summary>
    /// Counts users with filled fields whose resolved template chain contains a folder with the
    /// selected name, compared without case. A user whose resolution throws InvalidDataException or
    /// IOException is not counted. At most three names are shown: five matches give "…: A, B, C …".
    /// </summary>
    private void UpdateAssignment()
    {
        if (selectedName is null) { assignment.Text = ""; return; }
        var assignedUsers = getUsers().Where(u => !UserFields.IsEmpty(u)).Where(u =>
        {
            try
            {
                return TemplateResolver.Resolve(repository.RootDirectory, u, DefaultTemplateName)
                    .Any(t => Path.GetFileName(t.DirectoryPath).Equals(selectedName, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException) { return false; }
        }).Select(u => u.DisplayName).ToList();
        string reason = selectedName.Equals(DefaultTemplateName, StringComparison.OrdinalIgnoreCase)
            ? "Standardvorlage"
            : "Zuordnung über Loginname oder Abteilung";
        assignment.Text = $"{reason} · {assignedUsers.Count} zugeordnete Benutzer" +
            (assignedUsers.Count > 0 ? ": " + string.Join(", ", assignedUsers.Take(3)) + (assignedUsers.Count > 3 ? " …" : "") : "");
    }

    /// <summary>
    /// Confirms first so the external program opens the file as saved, not an older version.
    /// </summary>
    private void OpenExternal()
    {
        if (selectedName is null || !ConfirmPendingChanges()) return;
        Program.OpenLink(repository.GetFilePath(selectedName, selectedFormat));
        report("Datei extern geöffnet · Nach Änderungen „Neu laden“ wählen", false);
    }

    /// <summary>
    /// Replaces the current selection in the active editor with the token, for example "{CITY}".
    /// </summary>
    private void InsertPlaceholder()
    {
        if (document is null || placeholders.SelectedItem is not PlaceholderChoice choice) return;
        if (selectedFormat == TemplateFormat.Rtf)
        {
            rich.SelectedText = choice.Token;
            rich.Focus();
        }
        else
        {
            ActiveTextEditor.SelectedText = choice.Token;
            ActiveTextEditor.Focus();
        }
        MarkDirty();
    }

    /// <summary>
    /// Web locations are offered only for HTML, since the RTF editor needs the image data itself.
    /// </summary>
    private void InsertImage()
    {
        if (document is null || selectedFormat == TemplateFormat.Text) return;
        using var dialog = new ImageImportForm(allowWebLocation: selectedFormat == TemplateFormat.Html);
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Result is not { } result) return;
        InsertImportedImage(result);
    }

    /// <summary>
    /// Internal so other code can insert an already imported image. RTF gets an RTF picture
    /// fragment; HTML gets markup with size and alt text at the caret. TXT is ignored.
    /// </summary>
    internal void InsertImportedImage(ImportedSignatureImage result)
    {
        if (document is null || selectedFormat == TemplateFormat.Text) return;
        if (selectedFormat == TemplateFormat.Rtf)
        {
            rich.SelectedRtf = result.Image.Rtf(result.Width, result.Height);
            rich.Focus();
        }
        else
        {
            html.SelectedText = result.Image.Html(result.Width, result.Height, result.AltText);
            html.Focus();
        }
        MarkDirty();
    }

    /// <summary>
    /// SignatureImages calls the callback once per reference that needs an image, opening the
    /// import dialog for it. A cancelled dialog returns null, and an OperationCanceledException
    /// from the process is reported with the template unchanged.
    /// </summary>
    private void EmbedImages()
    {
        if (document is null || selectedName is null || selectedFormat != TemplateFormat.Html) return;
        try
        {
            var updated = SignatureImages.EmbedReferences(html.Text, repository.GetDirectoryPath(selectedName), reference =>
            {
                using var dialog = new ImageImportForm(allowWebLocation: true, preferredLocation: reference);
                return dialog.ShowDialog(this) == DialogResult.OK ? dialog.Result?.Image : null;
            });
            if (updated == html.Text)
            {
                report("Alle Bildverweise sind bereits eingebettet.", false);
                return;
            }
            // The whole text is replaced through the selection, and the caret is restored to its
            // old offset, clamped to the new length.
            int selection = html.SelectionStart;
            html.SelectAll();
            html.SelectedText = updated;
            html.Select(Math.Min(selection, html.TextLength), 0);
            html.Focus();
            MarkDirty();
        }
        catch (OperationCanceledException) { report("Bildimport abgebrochen · Vorlage unverändert", false); }
    }

    /// <summary>
    /// Wraps the selection in "{IF TOKEN}" … "{ENDIF}". The braces are taken off the token, so
    /// "{CITY}" gives "{IF CITY}". With no selection, a sample line "Caption: {TOKEN}" is inserted
    /// and then selected.
    /// </summary>
    private void InsertCondition()
    {
        if (document is null || placeholders.SelectedItem is not PlaceholderChoice choice) return;
        string open = "{IF " + choice.Token[1..^1] + "}";
        if (selectedFormat == TemplateFormat.Rtf)
        {
            int start = rich.SelectionStart;
            int length = rich.SelectionLength;
            if (length == 0)
            {
                string sample = choice.Caption + ": " + choice.Token;
                rich.SelectedText = open + sample + "{ENDIF}";
                rich.Select(start + open.Length, sample.Length);
            }
            else
            {
                // With a selection, {ENDIF} is inserted first, at the end of the selection, so the
                // start offset is still valid for the opening tag. For start 10 and length 5 with
                // "{IF CITY}" (9 characters), {ENDIF} goes to 15, the tag to 10, and the original
                // text is reselected at 19–24.
                rich.Select(start + length, 0);
                rich.SelectedText = "{ENDIF}";
                rich.Select(start, 0);
                rich.SelectedText = open;
                rich.Select(start + open.Length, length);
            }
            rich.Focus();
        }
        else
        {
            var editor = ActiveTextEditor;
            int start = editor.SelectionStart;
            string content = editor.SelectionLength == 0 ? choice.Caption + ": " + choice.Token : editor.SelectedText;
            // For HTML the sample line is put in a paragraph; selected text is wrapped as it is.
            if (editor.SelectionLength == 0 && selectedFormat == TemplateFormat.Html) content = "<p>" + content + "</p>";
            editor.SelectedText = open + content + "{ENDIF}";
            editor.Select(start + open.Length, content.Length);
            editor.Focus();
        }
        MarkDirty();
        report("Bedingung eingefügt · Der Abschnitt erscheint nur bei gefülltem Feld. Für eine ganze Zeile die Bezeichnung und Nummer gemeinsam einschließen.", false);
    }

    /// <summary>
    /// Refills the user combo: the fictitious sample first, then every user with filled fields. It
    /// keeps the previous choice if a user with the same Sid is still there, otherwise it picks the
    /// sample.
    /// </summary>
    private void RefreshPreviewUsers(ComboBox previewUser)
    {
        string? selectedSid = (previewUser.SelectedItem as PreviewChoice)?.User.Sid;
        previewUser.Items.Clear();
        previewUser.Items.Add(new PreviewChoice("Beispieldaten (fiktiv)", new UserSignatureData
        {
            FirstName = "Erika", LastName = "Muster", Position = "Verwaltung", Department = "Organisation",
            Company = "Beispiel GmbH", PhoneNumber = "+49 30 123456-0", MobileNumber = "+49 170 1234567",
            EmailAddress = "erika.muster@example.invalid", FaxNumber = "+49 30 123456-99", City = "Berlin",
            PostalCode = "10115", State = "Berlin", Country = "Deutschland", Title = ""
        }));
        foreach (var user in getUsers().Where(u => !UserFields.IsEmpty(u)))
            previewUser.Items.Add(new PreviewChoice($"{user.FirstName} {user.LastName} · {user.DisplayName}", user.Copy()));
        previewUser.SelectedItem = previewUser.Items.Cast<PreviewChoice>().FirstOrDefault(c => c.User.Sid == selectedSid) ?? previewUser.Items[0];
    }

    /// <summary>
    /// Renders the unsaved editor content, not the file, for the chosen user. RTF and TXT are shown
    /// in a read-only box. HTML shows only a button that writes a preview with the template
    /// folder's images and opens it in the default browser.
    /// </summary>
    private void ShowPreview()
    {
        if (document is null) return;
        var previewUser = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 390,
            AccessibleName = "Benutzer für die Vorschau"
        };
        RefreshPreviewUsers(previewUser);
        var display = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, DetectUrls = false, BackColor = Color.White, BorderStyle = BorderStyle.None };
        // Runs again on every user change. For HTML it does nothing, because that path goes
        // through the browser button.
        void Render()
        {
            if (previewUser.SelectedItem is not PreviewChoice choice) return;
            if (selectedFormat == TemplateFormat.Rtf)
            {
                display.Rtf = RtfDocumentRenderer.Render(EditorContent, choice.User);
                return;
            }

            if (selectedFormat == TemplateFormat.Text)
                display.Text = SignatureRenderer.Text(text.Text, choice.User);
        }
        previewUser.SelectedIndexChanged += (_, _) => Run(Render);
        Render();
        using var form = new Form
        {
            Text = "Vorschau · " + selectedName,
            Font = new Font("Segoe UI", 10),
            AutoScaleDimensions = new SizeF(96F, 96F),
            AutoScaleMode = AutoScaleMode.Dpi,
            Size = new Size(800, 650),
            MinimumSize = new Size(550, 400),
            StartPosition = FormStartPosition.CenterParent,
            BackColor = Theme.Canvas,
            Padding = new Padding(24),
            MinimizeBox = false
        };
        var close = Theme.Button("Schließen", (_, _) => form.Close());
        close.DialogResult = DialogResult.Cancel;
        form.CancelButton = close;
        var browserPreview = Theme.Button("Im Browser öffnen", (_, _) => Run(() =>
        {
            if (previewUser.SelectedItem is not PreviewChoice choice || selectedName is null) return;
            Program.OpenLink(HtmlPreview.Create(EditorContent, repository.GetDirectoryPath(selectedName), choice.User, Path.GetFileNameWithoutExtension(document.FileName)));
        }), true);
        browserPreview.Visible = selectedFormat == TemplateFormat.Html;
        display.Visible = selectedFormat != TemplateFormat.Html;
        var browserPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
        browserPanel.Controls.Add(display);
        if (selectedFormat == TemplateFormat.Html)
        {
            var browserInfo = Theme.Label("Die HTML-Vorschau öffnet den aktuellen Stand mit eingebetteten Bildern im Standardbrowser.", 11);
            browserInfo.MaximumSize = new Size(620, 0);
            browserPanel.Controls.Add(Theme.Flow(browserInfo, browserPreview));
        }
        form.Controls.Add(Theme.Stack(
            (Theme.Flow(Theme.Label("Vorschau mit", 10, true), previewUser), SizeType.AutoSize, 0),
            (Theme.Label("Vorschau der aktuellen Eingaben. Es werden keine Signaturen verteilt oder Benutzerdaten gespeichert.", 9, color: Theme.Muted), SizeType.AutoSize, 0),
            (browserPanel, SizeType.Percent, 100),
            (Theme.Flow(close), SizeType.AutoSize, 0)));
        form.ShowDialog(this);
    }

    /// <summary>
    /// Each editor gets its own tab; the tab index is later cast to TemplateFormat.
    /// </summary>
    private void AddFormat(string caption, Control editor)
    {
        var page = new TabPage(caption) { BackColor = Color.White, Padding = new Padding(12) };
        page.Controls.Add(editor);
        formats.TabPages.Add(page);
    }

    /// <summary>
    /// Builds the RTF-only toolbar. The font combos react only to the user, because
    /// UpdateFormatting sets `formattingSelection` while it syncs them.
    /// </summary>
    private void BuildFormatting()
    {
        fontName.Items.AddRange(new object[] { "Segoe UI", "Arial", "Calibri", "Tahoma", "Times New Roman", "Verdana", "Consolas", "Courier New" });
        foreach (int size in new[] { 8, 9, 10, 11, 12, 14, 16, 18, 20, 24, 28, 32, 36 })
            fontSize.Items.Add(size.ToString());
        fontName.SelectedIndexChanged += (_, _) => { if (!formattingSelection && fontName.SelectedItem is string family) Run(() => TransformFont(font => new Font(family, font.Size, font.Style))); };
        // Sizes are parsed with the invariant culture, matching the "0.##" invariant strings
        // UpdateFormatting adds, such as "10.5".
        fontSize.SelectedIndexChanged += (_, _) => { if (!formattingSelection && fontSize.SelectedItem is string size) Run(() => TransformFont(font => new Font(font.FontFamily, float.Parse(size, System.Globalization.CultureInfo.InvariantCulture), font.Style))); };
        formatting.Controls.AddRange([fontName, fontSize]);
        fontName.Margin = new Padding(0, 5, 10, 10);
        fontSize.Margin = new Padding(0, 5, 10, 10);

        foreach (var (caption, style) in new[] { ("Fett", FontStyle.Bold), ("Kursiv", FontStyle.Italic), ("Unterstrichen", FontStyle.Underline) })
        {
            // Toggle: if the selection has mixed fonts (SelectionFont null) or lacks the style,
            // the style is added everywhere; otherwise it is removed. The button shows the
            // caption's first letter in that style.
            var action = ToolButton(caption[..1], () =>
            {
                var current = rich.SelectionFont;
                bool enable = current is null || !current.Style.HasFlag(style);
                TransformFont(font => new Font(font, enable ? font.Style | style : font.Style & ~style));
            });
            action.AccessibleName = action.Name = caption;
            action.Font = new Font("Segoe UI", 10, style);
            action.MinimumSize = new Size(42, 38);
            action.Padding = new Padding(8, 5, 8, 5);
            tooltips.SetToolTip(action, caption);
            formatting.Controls.Add(action);
        }
        var color = ToolButton("Farbe", () =>
        {
            // An empty selection color, as with mixed colors, opens the dialog with black.
            using var dialog = new ColorDialog { Color = rich.SelectionColor.IsEmpty ? Color.Black : rich.SelectionColor, FullOpen = true };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            rich.SelectionColor = dialog.Color;
            rich.Focus();
            MarkDirty();
        });
        formatting.Controls.Add(color);
        // Breaks the row after the color button, so alignment and undo/redo go on the next line.
        formatting.SetFlowBreak(color, true);
        foreach (var (caption, alignment) in new[] { ("Links", HorizontalAlignment.Left), ("Zentriert", HorizontalAlignment.Center), ("Rechts", HorizontalAlignment.Right) })
            formatting.Controls.Add(ToolButton(caption, () => { rich.SelectionAlignment = alignment; rich.Focus(); MarkDirty(); }));
        formatting.Controls.Add(ToolButton("Rückgängig", () => { if (rich.CanUndo) rich.Undo(); rich.Focus(); MarkDirty(); }));
        formatting.Controls.Add(ToolButton("Wiederholen", () => { if (rich.CanRedo) rich.Redo(); rich.Focus(); MarkDirty(); }));
        formatting.Padding = new Padding(0, 0, 0, 8);
    }

    private Button ToolButton(string caption, Action action)
    {
        var button = Theme.Button(caption, (_, _) => Run(action));
        button.MinimumSize = new Size(76, 36);
        button.Padding = new Padding(10, 6, 10, 6);
        button.Margin = new Padding(0, 0, 10, 8);
        button.Font = new Font("Segoe UI", 9F);
        button.AccessibleName = caption;
        return button;
    }

    /// <summary>
    /// If the selection has one font, the transform is applied once. With mixed fonts it steps
    /// through the selection one character at a time and transforms each character's own font, so
    /// only the changed property is made uniform. With no selection the loop runs once with length
    /// 0. The original selection is always restored.
    /// </summary>
    private void TransformFont(Func<Font, Font> transform)
    {
        if (document is null || selectedFormat != TemplateFormat.Rtf) return;
        formattingSelection = true;
        int originalStart = rich.SelectionStart;
        int originalLength = rich.SelectionLength;
        try
        {
            var selectionFont = rich.SelectionFont;
            if (selectionFont is not null)
            {
                using var font = transform(selectionFont);
                rich.SelectionFont = font;
                return;
            }
            for (int offset = 0; offset < Math.Max(1, originalLength); offset++)
            {
                rich.Select(originalStart + offset, originalLength > 0 ? 1 : 0);
                // Falls back to the control font when a single character still reports no font.
                using var font = transform(rich.SelectionFont ?? rich.Font);
                rich.SelectionFont = font;
            }
        }
        finally
        {
            rich.Select(originalStart, originalLength);
            formattingSelection = false;
            rich.Focus();
            UpdateFormatting();
            MarkDirty();
        }
    }

    /// <summary>
    /// Mirrors the selection's font in the combos. A font name or size not in the lists, such as
    /// 10.5, is added first so it can be shown. Mixed fonts clear both combos.
    /// </summary>
    private void UpdateFormatting()
    {
        if (changing || formattingSelection || selectedFormat != TemplateFormat.Rtf) return;
        formattingSelection = true;
        try
        {
            var font = rich.SelectionFont;
            if (font is null) { fontName.SelectedIndex = -1; fontSize.SelectedIndex = -1; return; }
            if (!fontName.Items.Contains(font.Name)) fontName.Items.Add(font.Name);
            fontName.SelectedItem = font.Name;
            string size = font.SizeInPoints.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            if (!fontSize.Items.Contains(size)) fontSize.Items.Add(size);
            fontSize.SelectedItem = size;
        }
        finally { formattingSelection = false; }
    }

    /// <summary>
    /// Draws the name in bold, with " · Standard" for the default template, and below it a check
    /// mark or dash for each format. The format line is drawn in the warning color when the
    /// template is not complete.
    /// </summary>
    private void DrawTemplate(object? sender, DrawItemEventArgs e)
    {
        if (e.Index < 0 || templateList.Items[e.Index] is not TemplateInfo template) return;
        bool selected = e.State.HasFlag(DrawItemState.Selected);
        using var background = new SolidBrush(selected ? Theme.AccentLight : Color.White);
        e.Graphics.FillRectangle(background, e.Bounds);
        using var name = new Font(templateList.Font, FontStyle.Bold);
        bool defaultTemplate = template.Name.Equals(DefaultTemplateName, StringComparison.OrdinalIgnoreCase);
        var nameRect = new Rectangle(e.Bounds.X + 8, e.Bounds.Y + 6, e.Bounds.Width - 16, templateList.Font.Height + 4);
        TextRenderer.DrawText(e.Graphics, template.Name + (defaultTemplate ? " · Standard" : ""), name, nameRect, selected ? Theme.Accent : Theme.Ink, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        string formats = $"RTF {(template.HasRtf ? "✓" : "–")}   HTML {(template.HasHtml ? "✓" : "–")}   TXT {(template.HasText ? "✓" : "–")}";
        TextRenderer.DrawText(e.Graphics, formats, templateList.Font,
            new Rectangle(nameRect.X, nameRect.Bottom + 4, nameRect.Width, templateList.Font.Height + 4),
            template.IsComplete ? Theme.Muted : Theme.Warning, TextFormatFlags.EndEllipsis);
        e.DrawFocusRectangle();
    }

    /// <summary>
    /// The HTML source box keeps long lines unwrapped, with both scroll bars; the TXT box wraps and
    /// scrolls only vertically. Both use a monospaced font and no length limit.
    /// </summary>
    private static TextBox SourceEditor(string name, bool wrap) => new()
    {
        Name = name, AccessibleName = name, Dock = DockStyle.Fill,
        Multiline = true, AcceptsReturn = true, AcceptsTab = true, MaxLength = int.MaxValue,
        WordWrap = wrap, ScrollBars = wrap ? ScrollBars.Vertical : ScrollBars.Both,
        BorderStyle = BorderStyle.None, BackColor = Color.White, Font = new Font("Consolas", 11)
    };

    /// <summary>
    /// Catches everything except OutOfMemoryException, so one failing action reports an error and
    /// leaves the page usable.
    /// </summary>
    private void Run(Action action)
    {
        try { action(); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { Error(ex); }
    }

    private void Error(Exception ex)
    {
        report(ex.Message, true);
        MessageBox.Show(this, ex.Message, "Vorlagenverwaltung", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>
    /// The ToolTip component is not in the Controls collection, so it is disposed here.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing) tooltips.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// ToString gives the combo text, for example "Ort · {CITY}"; Token is the text inserted into
    /// the editor.
    /// </summary>
    private sealed record PlaceholderChoice(string Caption, string Token)
    {
        public override string ToString() => Caption + " · " + Token;
    }

    /// <summary>
    /// The combo shows only Label; User is the data passed to the renderers.
    /// </summary>
    private sealed record PreviewChoice(string Label, UserSignatureData User)
    {
        public override string ToString() => Label;
    }
}
