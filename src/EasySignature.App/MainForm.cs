/*
 * Main window of the signature administration tool: a sidebar switches between license, Active
 * Directory, user data, template and settings pages hosted in one panel. The constructor builds
 * the layout and grids, and the Shown event starts InitializeAsync, which loads settings, the
 * license key and the stored users, the last on a worker thread. One BindingList of users backs
 * both the selection grid and the manual-entry grid, so edits on either page show on the other,
 * and list changes set the dirty flag. Saved settings values are kept beside the controls to
 * detect unsaved changes, and closing asks about pending template, settings and user changes, in
 * that order. UI actions go through ExecuteUi, which reports failures in the status bar and a
 * message box.
 */
using System.ComponentModel;
using System.IO;
using EasySignature.Core;
using EasySignature.Windows;
using Microsoft.Win32;

namespace EasySignature.App;

public sealed class MainForm : Form
{
    /// <summary>
    /// Gives access to settings, licensing, user storage, templates, the directory lookup and
    /// Outlook checks.
    /// </summary>
    private readonly SignatureApplication application;
    /// <summary>
    /// Held as an array built from the caller's list in the constructor; passed on to the
    /// start-parameters tab.
    /// </summary>
    private readonly IReadOnlyList<string> startupArguments;
    /// <summary>
    /// Cancelled when closing is confirmed and on dispose; its token is passed to the Active
    /// Directory query so a running load stops with the window.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Holds every page at once; ShowPage makes one visible and brings it to the front.
    /// </summary>
    private readonly Panel pages = new() { Dock = DockStyle.Fill, Margin = Padding.Empty };
    private readonly Label title = Theme.Label("", 25, true);
    private readonly Label subtitle = Theme.Label("", 10, color: Theme.Muted);
    private readonly Label status = Theme.Label("Bereit", 9, color: Theme.Muted);
    private readonly Label licenseBadge = Theme.Label("Lizenz erforderlich", 9, true);
    private readonly Label selectionCount = Theme.Label("0 Benutzer ausgewählt", 10, true);
    private readonly TextBox licenseKey = new() { Multiline = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical };
    private readonly Label licenseMessage = Theme.Label("Kein Lizenzschlüssel hinterlegt.", 11, true);
    private readonly Label licenseDetails = Theme.Label("", 10, color: Theme.Muted);
    private readonly TextBox domain = new() { Width = 270, PlaceholderText = "Domänenname", Margin = new Padding(0, 5, 14, 0) };
    private readonly ComboBox defaultName = new() { Width = 360, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly Label defaultError = Theme.Label("", 9, color: Color.FromArgb(159, 52, 45));
    private readonly TemplateManagementPage templatesPage;
    private readonly CheckBox updateRegistry = new() { AutoSize = true, Text = "Standardsignatur in Outlook eintragen", Margin = new Padding(0, 8, 0, 10) };
    private readonly DataGridView directoryGrid = Theme.Grid(true);
    private readonly DataGridView selectedGrid = Theme.Grid(true);
    private readonly DataGridView manualGrid = Theme.Grid(false);
    private readonly Label directoryEmpty = EmptyLabel("Noch keine AD-Benutzer geladen.");
    private readonly Label selectedEmpty = EmptyLabel("Noch keine Benutzer ausgewählt.");
    private readonly Label manualEmpty = EmptyLabel("Noch keine Benutzerdaten.\nDie erste Zeile unten ausfüllen oder eine CSV-Datei importieren.");
    /// <summary>
    /// Maps a page key ("license", "directory", "manual", "templates", "settings") to its page,
    /// sidebar button, heading and description; filled only by AddPage.
    /// </summary>
    private readonly Dictionary<string, (Control Page, Button Button, string Heading, string Description)> navigation = [];
    /// <summary>
    /// The working user list, bound to both selectedGrid and manualGrid. BindUsers replaces it with
    /// a new instance and attaches a fresh ListChanged handler each time.
    /// </summary>
    private BindingList<UserSignatureData> selected = [];
    /// <summary>
    /// Result of the last directory load, replaced on each load and reordered in place of the grid
    /// source by SortGrid.
    /// </summary>
    private List<UserSignatureData> directoryUsers = [];
    /// <summary>
    /// Stays invalid until UpdateLicense verifies the key text.
    /// </summary>
    private LicenseInfo license = LicenseInfo.Invalid("Kein Lizenzschlüssel hinterlegt.");
    /// <summary>
    /// True while InitializeAsync runs; list changes then don't mark the list dirty, and ShowPage
    /// skips its own template refresh.
    /// </summary>
    private bool loading;
    /// <summary>
    /// Set by list changes, edits, imports and additions; cleared only by BindUsers and a
    /// successful save.
    /// </summary>
    private bool dirty;
    /// <summary>
    /// Set when startup loading threw; TrySaveUsers refuses to save while it is set.
    /// </summary>
    private bool dataLoadFailed;
    /// <summary>
    /// Stops a second directory load from starting while one is running.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Sort state is shared by the directory and selection grids, so a column name clicked in one
    /// grid and then in the other toggles the direction.
    /// </summary>
    private string? sortColumn;
    private bool sortDescending;
    /// <summary>
    /// Last persisted settings values; ConfirmSettings compares the controls against them.
    /// </summary>
    private string savedDefaultName = "default";
    private bool savedUpdateRegistry;
    /// <summary>
    /// Assigned in BuildSettingsPage; null until then, which UpdateDefaultValidation checks.
    /// </summary>
    private Button? saveSettings;

    public MainForm(SignatureApplication application, IReadOnlyList<string>? startupArguments = null)
    {
        this.application = application;
        this.startupArguments = startupArguments?.ToArray() ?? [];
        // The template page gets a callback for the current user list and a way to write to the
        // status bar; its TemplatesChanged event refreshes the default-template dropdown.
        templatesPage = new TemplateManagementPage(application.Templates, SelectedUsers, SetStatus);
        templatesPage.TemplatesChanged += (_, _) => ExecuteUi(() => RefreshDefaultTemplates());
        Text = "EasySignature";
        Font = new("Segoe UI", 10F);
        ForeColor = Theme.Ink;
        BackColor = Theme.Canvas;
        AutoScaleDimensions = new(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        MinimumSize = new(1080, 760);
        Size = new(1420, 920);
        StartPosition = FormStartPosition.CenterScreen;
        // Uses the running executable's icon, falling back to the assembly file when the process
        // path is unknown.
        Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? typeof(MainForm).Assembly.Location)!;
        BuildShell();
        ConfigureUserGrids();
        // Loading waits until the window is visible; InitializeAsync catches its own errors, so
        // nothing escapes this async handler except OutOfMemoryException.
        Shown += async (_, _) => await InitializeAsync();
        FormClosing += OnClosing;
    }

    /// <summary>
    /// Lays out a fixed 228-pixel sidebar and a content column, registers all pages, and shows the
    /// license page first; ShowPage needs navigation filled, so it comes last.
    /// </summary>
    private void BuildShell()
    {
        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Margin = Padding.Empty
        };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 228F));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        Controls.Add(root);

        var sidebar = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Theme.Ink,
            Padding = new(22, 30, 22, 22),
            Margin = Padding.Empty
        };
        root.Controls.Add(sidebar, 0, 0);
        var product = Theme.Label("EasySignature", 18, true, Color.White);
        var tagline = Theme.Label("Outlook-Signaturen", 10, color: Color.FromArgb(168, 191, 197));
        var links = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Margin = Padding.Empty
        };
        // Each call adds a sidebar button and a page, so the sidebar order follows these lines;
        // the Build methods run here and configure fields that already exist.
        AddPage(links, "license", "Lizenzen", "Lizenzverwaltung", "Lizenzschlüssel prüfen und für die Benutzerverwaltung speichern.", BuildLicensePage());
        AddPage(links, "directory", "Active Directory", "Active Directory", "Benutzer aus Ihrer Domäne auswählen und für Signaturen übernehmen.", BuildDirectoryPage());
        AddPage(links, "manual", "Benutzerdaten", "Benutzerdaten", "Benutzer im Formular oder in der Tabelle pflegen und als CSV-Datei austauschen.", BuildManualPage());
        AddPage(links, "templates", "Vorlagen", "Vorlagenverwaltung", "Vorlagen bearbeiten, kopieren und mit Benutzerdaten prüfen.", templatesPage);
        AddPage(links, "settings", "Einstellungen", "Einstellungen", "Standardvorlage und Outlook-Zuordnung festlegen sowie Startparameter nachschlagen.", BuildSettingsPage());
        // ToString(3) gives major.minor.build, e.g. 2.1.0; without version information the label
        // reads just "Version ".
        var version = Theme.Label("Version " + typeof(MainForm).Assembly.GetName().Version?.ToString(3), 9, color: Color.FromArgb(168, 191, 197));
        sidebar.Controls.Add(Theme.Stack((product, SizeType.AutoSize, 0), (tagline, SizeType.Absolute, 65),
            (Theme.Label("VERWALTUNG", 8, true, Color.FromArgb(168, 191, 197)), SizeType.Absolute, 32), (links, SizeType.Percent, 100), (version, SizeType.Absolute, 30)));

        var content = new Panel { Dock = DockStyle.Fill, Padding = new(30, 25, 30, 10), Margin = Padding.Empty };
        root.Controls.Add(content, 1, 0);
        licenseBadge.AutoSize = false;
        licenseBadge.Size = new(175, 32);
        licenseBadge.TextAlign = ContentAlignment.MiddleCenter;
        licenseBadge.BackColor = Color.FromArgb(252, 240, 217);
        licenseBadge.ForeColor = Theme.Warning;
        var top = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 185F));
        top.Controls.Add(Theme.Stack((title, SizeType.AutoSize, 0), (subtitle, SizeType.AutoSize, 0)), 0, 0);
        top.Controls.Add(licenseBadge, 1, 0);
        status.Dock = DockStyle.Fill;
        status.TextAlign = ContentAlignment.MiddleLeft;
        // Header of 105 pixels, pages filling the rest, and a 37-pixel status line at the bottom.
        content.Controls.Add(Theme.Stack((top, SizeType.Absolute, 105), (pages, SizeType.Percent, 100),
            (status, SizeType.Absolute, 37)));
        ShowPage("license");
    }

    /// <summary>
    /// The key must be unique, because Dictionary.Add throws on a duplicate; the page goes into the
    /// shared pages panel hidden or shown by ShowPage.
    /// </summary>
    private void AddPage(FlowLayoutPanel nav, string key, string caption, string heading, string description, Control page)
    {
        var button = new Button
        {
            Text = caption,
            TextAlign = ContentAlignment.MiddleLeft,
            Width = 184,
            Height = 48,
            FlatStyle = FlatStyle.Flat,
            BackColor = Theme.Ink,
            ForeColor = Color.FromArgb(200, 215, 220),
            Margin = new(0, 0, 0, 7),
            Padding = new(14, 0, 0, 0),
            Cursor = Cursors.Hand,
            UseVisualStyleBackColor = false,
            AccessibleName = caption
        };
        button.FlatAppearance.BorderSize = 0;
        button.FlatAppearance.MouseOverBackColor = Color.FromArgb(43, 65, 78);
        button.Click += (_, _) => ShowPage(key);
        nav.Controls.Add(button);
        pages.Controls.Add(page);
        navigation.Add(key, (page, button, heading, description));
    }

    /// <summary>
    /// Shows only the page for the key and highlights its button; an unknown key hides every page
    /// and then throws at the dictionary lookup.
    /// </summary>
    private void ShowPage(string key)
    {
        foreach (var entry in navigation)
        {
            var selectedPage = entry.Key == key;
            entry.Value.Page.Visible = selectedPage;
            entry.Value.Button.BackColor = selectedPage ? Theme.Accent : Theme.Ink;
            entry.Value.Button.ForeColor = selectedPage ? Color.White : Color.FromArgb(200, 215, 220);
        }
        var page = navigation[key];
        title.Text = page.Heading;
        subtitle.Text = page.Description;
        page.Page.BringToFront();
        // Opening the template page calls EnsureLoaded each time, with failures reported through
        // ExecuteUi.
        if (key == "templates")
            ExecuteUi(templatesPage.EnsureLoaded);
        // Skipped while loading because InitializeAsync refreshes the list with the saved name
        // itself at the end.
        if (key == "settings" && !loading)
            ExecuteUi(() => RefreshDefaultTemplates());
    }

    /// <summary>
    /// Order matters: settings first, so the saved default name is known; then the license, so the
    /// start page can depend on it; then users on a worker thread.
    /// </summary>
    private async Task InitializeAsync()
    {
        loading = true;
        try
        {
            var settings = application.Settings.Load();
            savedDefaultName = settings.DefaultSignatureName;
            savedUpdateRegistry = settings.UserUpdateRegistrySignature;
            templatesPage.DefaultTemplateName = savedDefaultName;
            updateRegistry.Checked = settings.UserUpdateRegistrySignature;
            licenseKey.Text = application.Licensing.LoadKey();
            UpdateLicense();
            // The load runs on the thread pool; the continuation returns to the UI thread before
            // the grids are bound.
            var users = await Task.Run(application.Users.Load);
            // The window may have been closed during the load; the finally block still resets
            // loading.
            if (IsDisposed) return;
            BindUsers(users);
            // With a valid license the user starts on the directory page instead of the license
            // page.
            if (license.IsValid) ShowPage("directory");
            SetStatus(users.Count == 0 ? "Bereit · Noch keine Benutzer gespeichert" : $"{users.Count} Benutzer geladen");
            ExecuteUi(() => RefreshDefaultTemplates(savedDefaultName));
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            dataLoadFailed = true;
            SetStatus("Daten konnten nicht geladen werden: " + exception.Message, true);
            MessageBox.Show(this, exception.Message, "Daten konnten nicht geladen werden",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            loading = false;
        }
    }

    /// <summary>
    /// Wraps the results of each user's Copy in a new BindingList and binds it to both user grids,
    /// so they share one list; dirty is cleared last because binding raises list changes.
    /// </summary>
    private void BindUsers(IEnumerable<UserSignatureData> users)
    {
        selected = new(users.Select(u => u.Copy()).ToList());
        selected.ListChanged += (_, _) =>
        {
            // Changes during startup loading don't count as unsaved.
            if (!loading) dirty = true;
            UpdateCounts();
        };
        selectedGrid.DataSource = selected;
        manualGrid.DataSource = selected;
        UpdateCounts();
        dirty = false;
    }

    // Fires for cells changed directly in the manual grid.
    private void OnManualValueChanged(object? sender, DataGridViewCellEventArgs e)
    {
        // Cell edits in the manual grid mark the list dirty outside startup loading, like list
        // changes do.
        if (!loading) dirty = true;
        UpdateCounts();
    }

    /// <summary>
    /// Counts only users that aren't empty by UserFields.IsEmpty; e.g. three rows with one blank
    /// and a five-user license give "2 Benutzer ausgewählt  /  5 lizenziert". The placeholder
    /// labels show, in front of the grids, when the count is zero.
    /// </summary>
    private void UpdateCounts()
    {
        var required = selected.Count(u => !UserFields.IsEmpty(u));
        selectionCount.Text = $"{required} Benutzer ausgewählt" + (license.IsValid ? $"  /  {license.UserCount} lizenziert" : "");
        selectedEmpty.Visible = required == 0;
        manualEmpty.Visible = required == 0;
        if (selectedEmpty.Visible) selectedEmpty.BringToFront();
        if (manualEmpty.Visible) manualEmpty.BringToFront();
    }

    /// <summary>
    /// Verifies the trimmed key text without saving it and updates every license display.
    /// </summary>
    private void UpdateLicense()
    {
        license = application.Licensing.Verify(licenseKey.Text.Trim());
        licenseMessage.Text = license.Message;
        licenseMessage.ForeColor = license.IsValid ? Theme.Accent : Theme.Warning;
        // Expiry is shown as dd.MM.yyyy, or "unbefristet" when there is none; a not-for-resale
        // license shows a freely chosen domain and the company name.
        licenseDetails.Text = license.IsValid
            ? $"{license.UserCount} Benutzer\nDomäne: {(license.IsNotForResale ? "NFR · frei wählbar" : license.DomainName)}\nAblaufdatum: {license.Expires?.ToString("dd.MM.yyyy") ?? "unbefristet"}"
              + (license.IsNotForResale ? $"\nNOT FOR RESALE: {license.CompanyName}" : "")
            : "Für AD-Abfragen und das Speichern von Benutzern ist eine gültige Lizenz erforderlich.";
        licenseBadge.Text = license.IsValid ? $"{license.UserCount} Benutzer lizenziert" : "Lizenz erforderlich";
        licenseBadge.BackColor = license.IsValid ? Theme.AccentLight : Color.FromArgb(252, 240, 217);
        licenseBadge.ForeColor = license.IsValid ? Theme.Accent : Theme.Warning;
        // The domain box is editable only with a not-for-resale license; otherwise it holds the
        // licensed domain, or is cleared when the license is invalid.
        domain.ReadOnly = !license.IsNotForResale;
        if (!license.IsNotForResale) domain.Text = license.IsValid ? license.DomainName : "";
        UpdateCounts();
    }

    /// <summary>
    /// The success message is shown only if the action finished without throwing; other failures go
    /// to ShowError, while OutOfMemoryException propagates.
    /// </summary>
    private void ExecuteUi(Action action, string? success = null)
    {
        try
        {
            action();
            if (success is not null) SetStatus(success);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            ShowError(exception);
        }
    }

    private void ShowError(Exception exception)
    {
        SetStatus(exception.Message, true);
        MessageBox.Show(this, exception.Message, "EasySignature", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    private void SetStatus(string message, bool error = false)
    {
        status.Text = message;
        status.ForeColor = error ? Color.FromArgb(159, 52, 45) : Theme.Muted;
    }

    /// <summary>
    /// The pending cell edit is ended first so it counts toward the dirty check. The checks
    /// short-circuit: cancelling one prompt skips the rest and keeps the window open.
    /// </summary>
    private void OnClosing(object? sender, FormClosingEventArgs e)
    {
        manualGrid.EndEdit();
        if (!templatesPage.ConfirmPendingChanges() || !ConfirmSettings() || !ConfirmUsers())
            e.Cancel = true;
        else
            lifetime.Cancel();
    }

    /// <summary>
    /// Yes closes only if saving succeeds, No discards the changes, and any other answer keeps the
    /// window open.
    /// </summary>
    private bool ConfirmUsers()
    {
        if (!dirty) return true;
        switch (AppDialogs.Unsaved(this, "Die Benutzerliste wurde geändert."))
        {
            case DialogResult.Yes: return TrySaveUsers();
            case DialogResult.No: return true;
            default: return false;
        }
    }

    private bool ConfirmSettings()
    {
        // With nothing selected in the dropdown, the saved name counts as unchanged.
        var desired = (defaultName.SelectedItem as DefaultTemplateChoice)?.Name ?? savedDefaultName;
        if (desired == savedDefaultName && updateRegistry.Checked == savedUpdateRegistry) return true;
        switch (AppDialogs.Unsaved(this, "Die Einstellungen wurden geändert."))
        {
            case DialogResult.Yes: return TrySaveSettings();
            // Discarding resets the dropdown and checkbox to the saved values.
            case DialogResult.No:
                ExecuteUi(() => RefreshDefaultTemplates(savedDefaultName));
                updateRegistry.Checked = savedUpdateRegistry;
                return true;
            default: return false;
        }
    }

    /// <summary>
    /// Cancels the token source before disposing it, so a running directory query sees the
    /// cancellation.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            lifetime.Cancel();
            lifetime.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// A white label that fills its host; GridHost puts it in front of a grid to cover it while the
    /// list is empty.
    /// </summary>
    private static Label EmptyLabel(string text) => new()
    {
        Text = text,
        Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleCenter,
        ForeColor = Theme.Muted,
        BackColor = Color.White,
        AutoSize = false
    };

    /// <summary>
    /// The check button only verifies; the save button stores the untrimmed text and then verifies
    /// it, and shows its status message only after both steps succeed.
    /// </summary>
    private Control BuildLicensePage()
    {
        var input = new Card();
        licenseKey.Font = new("Consolas", 11F);
        licenseKey.BorderStyle = BorderStyle.FixedSingle;
        licenseKey.AccessibleName = "Lizenzschlüssel";
        licenseKey.Margin = new(0, 0, 0, 18);
        input.Controls.Add(Theme.Stack((Theme.Label("Lizenzschlüssel", 15, true), SizeType.AutoSize, 0),
            (Theme.Label("Vorhandenen EasySignature-Lizenzschlüssel einfügen.", 10, color: Theme.Muted), SizeType.AutoSize, 0),
            (licenseKey, SizeType.Percent, 100),
            (Theme.Flow(Theme.Button("Lizenz prüfen", (_, _) => ExecuteUi(UpdateLicense)),
            Theme.Button("Lizenz speichern", (_, _) => ExecuteUi(() => { application.Licensing.SaveKey(licenseKey.Text); UpdateLicense(); }, "Lizenzschlüssel gespeichert"), true)), SizeType.AutoSize, 0)));
        // The status card scrolls when the details are longer than the card.
        var details = new Card { AutoScroll = true };
        var statusStack = Theme.Stack((Theme.Label("Lizenzstatus", 15, true), SizeType.AutoSize, 0),
            (licenseMessage, SizeType.AutoSize, 0), (licenseDetails, SizeType.AutoSize, 0));
        statusStack.Dock = DockStyle.Top;
        statusStack.AutoSize = true;
        details.Controls.Add(statusStack);
        return Theme.Stack((input, SizeType.Percent, 56), (details, SizeType.Percent, 44));
    }

    /// <summary>
    /// Three columns: available directory users, a 72-pixel column of transfer buttons, and the
    /// selected users, with a toolbar above and the save button and counter below.
    /// </summary>
    private Control BuildDirectoryPage()
    {
        var toolbar = new Card { Padding = new(18, 15, 18, 12) };
        toolbar.Controls.Add(Theme.Flow(Theme.Label("Domäne", 10, true), domain,
            Theme.Button("Benutzer laden", async (_, _) => await LoadDirectoryAsync(), true)));
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Margin = Padding.Empty };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var available = new Card { Padding = new(16) };
        available.Controls.Add(Theme.Stack((Theme.Label("Verfügbare Benutzer", 12, true), SizeType.Absolute, 38),
            (GridHost(directoryGrid, directoryEmpty), SizeType.Percent, 100)));
        layout.Controls.Add(available, 0, 0);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new(9, 65, 0, 0), Margin = Padding.Empty };
        // Each tuple gives the button symbol, its accessible name and the action it runs through
        // ExecuteUi.
        foreach (var (text, accessible, action) in new (string Text, string Name, Action Action)[]
        {
            ("›", "Markierte Benutzer übernehmen", () => AddDirectoryUsers(false)),
            ("»", "Alle Benutzer übernehmen", () => AddDirectoryUsers(true)),
            ("‹", "Markierte Benutzer abwählen", () => RemoveUsers(false)),
            ("«", "Alle Benutzer abwählen", () => RemoveUsers(true))
        })
        {
            var button = Theme.Button(text, (_, _) => ExecuteUi(action));
            button.MinimumSize = new(52, 45);
            button.Margin = new(0, 0, 0, 12);
            button.Padding = Padding.Empty;
            button.Font = new("Segoe UI", 18F);
            button.AccessibleName = accessible;
            buttons.Controls.Add(button);
        }
        layout.Controls.Add(buttons, 1, 0);
        var selectedCard = new Card { Padding = new(16) };
        selectedCard.Controls.Add(Theme.Stack((Theme.Label("Für Signaturen ausgewählt", 12, true), SizeType.Absolute, 38),
            (GridHost(selectedGrid, selectedEmpty), SizeType.Percent, 100)));
        layout.Controls.Add(selectedCard, 2, 0);
        // SaveUsers is not wrapped in ExecuteUi because TrySaveUsers reports its own errors.
        var actions = Theme.Flow(Theme.Button("Benutzer speichern", (_, _) => SaveUsers(), true), selectionCount);
        // Header clicks give a row index of -1 and are ignored; a double click on a row moves the
        // marked rows.
        directoryGrid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) ExecuteUi(() => AddDirectoryUsers(false)); };
        selectedGrid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) ExecuteUi(() => RemoveUsers(false)); };
        return Theme.Stack((toolbar, SizeType.Absolute, 88), (layout, SizeType.Percent, 100), (actions, SizeType.AutoSize, 0));
    }

    private Control BuildManualPage()
    {
        var card = new Card { Padding = new(18) };
        // Unlike the overlay labels, the manual placeholder sits docked above the grid as its own
        // auto-sized row.
        manualEmpty.AutoSize = true;
        manualEmpty.TextAlign = ContentAlignment.MiddleLeft;
        manualEmpty.Dock = DockStyle.Top;
        manualEmpty.Margin = new(0, 12, 0, 12);
        card.Controls.Add(Theme.Stack((Theme.Flow(Theme.Button("Neu", (_, _) => ExecuteUi(() => EditUser(true))),
            Theme.Button("Bearbeiten", (_, _) => ExecuteUi(() => EditUser(false)))), SizeType.AutoSize, 0),
            (Theme.Flow(Theme.Button("Benutzer speichern", (_, _) => SaveUsers(), true),
            Theme.Button("CSV importieren", (_, _) => ImportCsv()), Theme.Button("CSV exportieren", (_, _) => ExportCsv())), SizeType.AutoSize, 0),
            (manualEmpty, SizeType.AutoSize, 0), (manualGrid, SizeType.Percent, 100),
            (Theme.Label("Doppelklick öffnet das Benutzerformular. SID und Loginname sind Pflichtfelder.", 9, color: Theme.Muted), SizeType.Absolute, 36)));
        // The grid's placeholder row for new entries is not editable through the form.
        manualGrid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0 && !manualGrid.Rows[e.RowIndex].IsNewRow) ExecuteUi(() => EditUser(false)); };
        return card;
    }

    /// <summary>
    /// The dropdown is refilled each time it opens, so templates changed elsewhere appear; every
    /// selection change re-runs validation, which enables or disables the save button kept in
    /// saveSettings.
    /// </summary>
    private Control BuildSettingsPage()
    {
        var settings = new Card();
        defaultName.AccessibleName = "Name der Standardvorlage";
        defaultName.SelectedIndexChanged += (_, _) => UpdateDefaultValidation();
        defaultName.DropDown += (_, _) => ExecuteUi(() => RefreshDefaultTemplates());
        saveSettings = Theme.Button("Einstellungen speichern", (_, _) => TrySaveSettings(), true);
        var settingsFlow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Margin = Padding.Empty
        };
        settingsFlow.Controls.AddRange(
        [
            Theme.Label("Standardvorlage", 15, true),
            Theme.Label("Eine vorhandene Vorlage mit HTML-, RTF- und TXT-Datei auswählen.", 10, color: Theme.Muted),
            defaultName,
            defaultError,
            Theme.Button("Vorlagen verwalten", (_, _) => ShowPage("templates")),
            Theme.Label("Outlook-Zuordnung", 15, true),
            updateRegistry,
            Theme.Label("Gültige Signaturauswahlen bleiben je E-Mailkonto erhalten.", 9, color: Theme.Muted),
            Theme.Label("Deaktiviert: Standardsignaturen nur für verwaltete E-Mailkonten entfernen.", 9, color: Theme.Muted),
            Theme.Button("Outlook-Konten prüfen", (_, _) => ExecuteUi(() =>
            {
                // The Outlook check runs first, and its result is shown in a modal dialog disposed
                // after closing.
                using var form = new OutlookAccountsForm(application.CheckOutlook());
                form.ShowDialog(this);
            })),
            saveSettings
        ]);
        settings.Controls.Add(settingsFlow);
        var directories = new Card { AutoScroll = true };
        var directoryStack = Theme.Stack((Theme.Label("Verzeichnisse", 14, true), SizeType.AutoSize, 0),
            (Theme.Label("Vorlagen und Benutzerdaten", 9, true, Theme.Muted), SizeType.AutoSize, 0),
            (PathBox(application.SignatureDirectory), SizeType.AutoSize, 0),
            (Theme.Label("Lokale Outlook-Signaturen", 9, true, Theme.Muted), SizeType.AutoSize, 0),
            (PathBox(application.DestinationDirectory), SizeType.AutoSize, 0));
        directoryStack.Dock = DockStyle.Top;
        directoryStack.AutoSize = true;
        directories.Controls.Add(directoryStack);
        var tabs = new TabControl
        {
            Dock = DockStyle.Fill,
            AccessibleName = "Einstellungen",
            Name = "SettingsTabs"
        };
        var general = new TabPage("Allgemein")
        {
            BackColor = Theme.Canvas,
            Padding = new(10)
        };
        general.Controls.Add(Theme.Stack((settings, SizeType.Percent, 62), (directories, SizeType.Percent, 38)));
        var startup = new TabPage("Startparameter")
        {
            BackColor = Theme.Canvas,
            Padding = new(10)
        };
        startup.Controls.Add(new StartParametersPage(application.ApplicationDirectory, startupArguments));
        tabs.TabPages.Add(general);
        tabs.TabPages.Add(startup);
        return tabs;
    }

    /// <summary>
    /// Keeps the selection across the refill: the passed name, else the current choice, else the
    /// saved name. Only complete templates are listed. A missing or incomplete selection is
    /// inserted at the top as a choice marked not complete, so it stays visible while saving is
    /// disabled; e.g. a saved "default" that exists but is incomplete shows as "default ·
    /// unvollständig".
    /// </summary>
    private void RefreshDefaultTemplates(string? desired = null)
    {
        var selected = desired ?? (defaultName.SelectedItem as DefaultTemplateChoice)?.Name ?? savedDefaultName;
        var templates = application.Templates.List();
        defaultName.BeginUpdate();
        try
        {
            defaultName.Items.Clear();
            foreach (var template in templates.Where(t => t.IsComplete))
                defaultName.Items.Add(new DefaultTemplateChoice(template.Name, true));
            var selectedChoice = defaultName.Items.Cast<DefaultTemplateChoice>().FirstOrDefault(c =>
                c.Name.Equals(selected, StringComparison.OrdinalIgnoreCase));
            if (selectedChoice is null)
            {
                var incomplete = templates.Any(t => t.Name.Equals(selected, StringComparison.OrdinalIgnoreCase));
                selectedChoice = new(selected, false, incomplete ? " · unvollständig" : " · fehlt");
                defaultName.Items.Insert(0, selectedChoice);
            }
            defaultName.SelectedItem = selectedChoice;
        }
        finally
        {
            defaultName.EndUpdate();
        }
        // Runs once more after EndUpdate, so the error text and save button match the final
        // selection.
        UpdateDefaultValidation();
    }

    private void UpdateDefaultValidation()
    {
        // Valid only when the selection is a choice built from a complete template.
        var valid = defaultName.SelectedItem is DefaultTemplateChoice { IsComplete: true };
        defaultError.Text = valid ? "" : "Die gewählte Standardvorlage fehlt oder ist unvollständig. Bitte eine vollständige Vorlage auswählen.";
        if (saveSettings is not null) saveSettings.Enabled = valid;
    }

    private bool TrySaveSettings()
    {
        try
        {
            // Checks again against the current template list, since templates can change after the
            // dropdown was filled.
            if (defaultName.SelectedItem is not DefaultTemplateChoice choice || !application.Templates.List()
                .Any(t => t.IsComplete && t.Name.Equals(choice.Name, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("Bitte eine vorhandene Standardvorlage mit HTML-, RTF- und TXT-Datei auswählen.");
            application.Settings.Save(new AppSettings { DefaultSignatureName = choice.Name, UserUpdateRegistrySignature = updateRegistry.Checked });
            // The saved values are updated only after Settings.Save returns, so a failed save
            // leaves the window treating the settings as unsaved.
            savedDefaultName = choice.Name;
            savedUpdateRegistry = updateRegistry.Checked;
            templatesPage.DefaultTemplateName = savedDefaultName;
            SetStatus("Einstellungen gespeichert");
            return true;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            ShowError(exception);
            return false;
        }
    }

    /// <summary>
    /// Pending grid edits are committed first. Editing needs a current non-empty row. The editor's
    /// validator rejects a SID already used by another non-empty user, ignoring case and the user
    /// being edited.
    /// </summary>
    private void EditUser(bool isNew)
    {
        CommitEdits();
        var data = isNew ? null : manualGrid.CurrentRow?.DataBoundItem as UserSignatureData;
        if (!isNew && (data is null || UserFields.IsEmpty(data))) throw new InvalidOperationException("Bitte zuerst einen Benutzer in der Tabelle auswählen.");
        using var form = new UserEditorForm(data ?? new(), isNew, candidate =>
        {
            var duplicated = selected.Any(u => !ReferenceEquals(u, data) && !UserFields.IsEmpty(u) && u.Sid.Equals(candidate.Sid, StringComparison.OrdinalIgnoreCase));
            return duplicated ? "Diese SID ist bereits in der Benutzerliste vorhanden." : null;
        });
        if (form.ShowDialog(this) != DialogResult.OK) return;
        var edited = form.EditedUser;
        // A new user is appended. An edited user gets every field written back onto the existing
        // object, so the same instance stays in the list and both grids.
        if (data is null) selected.Add(edited);
        else foreach (var field in UserFields.All) field.Write(data, field.Read(edited));
        // Set explicitly rather than relying on list notifications for field writes.
        dirty = true;
        SetStatus("Benutzerdaten übernommen · Noch nicht gespeichert");
        UpdateCounts();
    }

    /// <summary>
    /// A read-only, borderless text box, so the path can be selected and copied but not changed.
    /// </summary>
    private static TextBox PathBox(string text) => new()
    {
        Text = text,
        ReadOnly = true,
        BorderStyle = BorderStyle.None,
        BackColor = Color.White,
        ForeColor = Theme.Ink,
        Dock = DockStyle.Top,
        Margin = new(0, 0, 0, 16)
    };

    /// <summary>
    /// The placeholder label is added after the grid and brought to the front, so it covers the
    /// grid while visible.
    /// </summary>
    private static Control GridHost(DataGridView grid, Label empty)
    {
        var host = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
        host.Controls.Add(grid);
        host.Controls.Add(empty);
        empty.BringToFront();
        return host;
    }

    /// <summary>
    /// Both directory-style grids get the same five columns, sorted by SortGrid on header clicks.
    /// The manual grid gets one column per UserFields entry and no sorting. Single throws if a
    /// listed property name has no matching field or more than one.
    /// </summary>
    private void ConfigureUserGrids()
    {
        foreach (var grid in new[] { directoryGrid, selectedGrid })
        {
            foreach (var name in new[] { "DisplayName", "FirstName", "LastName", "Position", "Department" })
            {
                var field = UserFields.All.Single(f => f.PropertyName == name);
                grid.Columns.Add(new DataGridViewTextBoxColumn
                {
                    DataPropertyName = name,
                    Name = name,
                    HeaderText = field.Caption,
                    Width = name == "DisplayName" ? 165 : 130,
                    SortMode = DataGridViewColumnSortMode.Programmatic
                });
            }
            grid.ColumnHeaderMouseClick += (_, e) => SortGrid(grid, e.ColumnIndex);
        }
        foreach (var field in UserFields.All)
        {
            manualGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                DataPropertyName = field.PropertyName,
                Name = field.PropertyName,
                HeaderText = field.Caption,
                Width = field.PropertyName == nameof(UserSignatureData.Sid) ? 270 : field.PropertyName == nameof(UserSignatureData.DisplayName) ? 180 : 150,
                SortMode = DataGridViewColumnSortMode.NotSortable
            });
        }
        // Invalid cell input is reported in the status bar instead of raising an exception dialog
        // from the grid.
        manualGrid.DataError += (_, e) =>
        {
            e.ThrowException = false;
            SetStatus("Der eingegebene Zellwert ist ungültig.", true);
        };
        manualGrid.CellValueChanged += OnManualValueChanged;
    }

    /// <summary>
    /// The domain is read before the work starts. RequireLicense throws before busy is set, and the
    /// finally block resets it in every case. The query runs on the thread pool with the lifetime
    /// token; cancellation on close ends silently.
    /// </summary>
    private async Task LoadDirectoryAsync()
    {
        if (busy) return;
        var domainName = domain.Text.Trim();
        try
        {
            var savedLicense = application.RequireLicense();
            busy = true;
            SetBusy(true);
            SetStatus("Active Directory wird gelesen …");
            var users = await Task.Run(() => application.DirectoryService.GetUsers(domainName, savedLicense, lifetime.Token), lifetime.Token);
            // Nothing is touched after the window is disposed.
            if (IsDisposed) return;
            directoryUsers = users;
            // Replaces the earlier result rather than adding to it.
            directoryGrid.DataSource = new BindingList<UserSignatureData>(users);
            directoryEmpty.Text = users.Count == 0 ? "Keine Benutzer in dieser Domäne gefunden." : "";
            directoryEmpty.Visible = users.Count == 0;
            SetStatus($"{users.Count} Benutzer aus Active Directory geladen");
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            if (!IsDisposed) ShowError(exception);
        }
        finally
        {
            busy = false;
            if (!IsDisposed) SetBusy(false);
        }
    }

    /// <summary>
    /// Disables every page, but not the sidebar buttons, and shows the wait cursor.
    /// </summary>
    private void SetBusy(bool value)
    {
        UseWaitCursor = value;
        foreach (var (page, _, _, _) in navigation.Values)
            page.Enabled = !value;
    }

    /// <summary>
    /// Takes all loaded directory users or only the marked rows. A user whose SID already occurs,
    /// ignoring case, replaces that entry in place; otherwise a copy is appended. E.g. adding SID
    /// "ABC" when "abc" is selected overwrites the "abc" row.
    /// </summary>
    private void AddDirectoryUsers(bool all)
    {
        manualGrid.EndEdit();
        var users = all ? directoryUsers : directoryGrid.SelectedRows.Cast<DataGridViewRow>().Select(r => r.DataBoundItem).OfType<UserSignatureData>().ToList();
        foreach (var user in users)
        {
            var index = selected.ToList().FindIndex(u => string.Equals(u.Sid, user.Sid, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
                selected[index] = user.Copy();
            else
                selected.Add(user.Copy());
        }
        // Adding at least one user marks the list dirty; adding none leaves the flag as it was.
        dirty = users.Count > 0 || dirty;
        UpdateCounts();
    }

    /// <summary>
    /// Marked rows are collected into an array before removal, since removing items changes the
    /// grid's selected rows. The ListChanged handler marks the list dirty.
    /// </summary>
    private void RemoveUsers(bool all)
    {
        manualGrid.EndEdit();
        if (all)
            selected.Clear();
        else
            foreach (var user in selectedGrid.SelectedRows.Cast<DataGridViewRow>().Select(r => r.DataBoundItem).OfType<UserSignatureData>().ToArray())
                selected.Remove(user);
        UpdateCounts();
    }

    /// <summary>
    /// Clicking the same column name again flips the direction, and another column starts
    /// ascending; e.g. LastName gives ascending, LastName again descending, then FirstName
    /// ascending.
    /// </summary>
    private void SortGrid(DataGridView grid, int columnIndex)
    {
        // The manual grid shares the list being reordered, so its pending edit is ended first.
        manualGrid.EndEdit();
        var field = UserFields.All.Single(f => f.PropertyName == grid.Columns[columnIndex].DataPropertyName);
        sortDescending = sortColumn == field.PropertyName && !sortDescending;
        sortColumn = field.PropertyName;
        IEnumerable<UserSignatureData> source = grid == directoryGrid ? directoryUsers : selected;
        var sorted = (sortDescending ? source.OrderByDescending(field.Read, StringComparer.CurrentCultureIgnoreCase)
            : source.OrderBy(field.Read, StringComparer.CurrentCultureIgnoreCase)).ToList();
        if (grid == directoryGrid)
        {
            directoryUsers = sorted;
            directoryGrid.DataSource = new BindingList<UserSignatureData>(sorted);
        }
        else
        {
            // Reorders the same list instance with notifications off and then raises one reset, so
            // both grids and the ListChanged handler stay attached; that reset also marks the list
            // dirty.
            selected.RaiseListChangedEvents = false;
            selected.Clear();
            foreach (var user in sorted) selected.Add(user);
            selected.RaiseListChangedEvents = true;
            selected.ResetBindings();
        }
        // Only the clicked column keeps a sort arrow.
        foreach (DataGridViewColumn column in grid.Columns) column.HeaderCell.SortGlyphDirection = SortOrder.None;
        grid.Columns[columnIndex].HeaderCell.SortGlyphDirection = sortDescending ? SortOrder.Descending : SortOrder.Ascending;
    }

    /// <summary>
    /// Button handler that ignores the success result.
    /// </summary>
    private void SaveUsers()
    {
        TrySaveUsers();
    }

    /// <summary>
    /// Refuses to save after a failed startup load, commits pending edits, and saves the whole
    /// list; the status message counts only non-empty users. Returns false on failure so closing
    /// can be stopped.
    /// </summary>
    private bool TrySaveUsers()
    {
        try
        {
            if (dataLoadFailed) throw new InvalidOperationException("Die vorhandenen Daten konnten nicht geladen werden. Bitte zuerst die beschädigte Benutzer- oder Einstellungsdatei prüfen und EasySignature erneut öffnen.");
            CommitEdits();
            application.SaveUsers(selected);
            dirty = false;
            SetStatus($"{selected.Count(u => !UserFields.IsEmpty(u))} Benutzer gespeichert");
            return true;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            ShowError(exception);
            return false;
        }
    }

    /// <summary>
    /// Throws when the grid can't end its edit; ending the current edit on the list's binding
    /// manager also commits a row still being added.
    /// </summary>
    private void CommitEdits()
    {
        if (!manualGrid.EndEdit()) throw new InvalidDataException("Die aktuelle Eingabe konnte nicht übernommen werden.");
        if (manualGrid.DataSource is not null) BindingContext?[manualGrid.DataSource]?.EndCurrentEdit();
    }

    /// <summary>
    /// The file is read before the replacement question, so a read error leaves the list untouched.
    /// The question comes only when there are unsaved changes, and the imported list counts as
    /// unsaved.
    /// </summary>
    private void ImportCsv()
    {
        ExecuteUi(() =>
        {
            using var dialog = new OpenFileDialog { Filter = "CSV-Dateien (*.csv)|*.csv", CheckFileExists = true };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            var users = UserCsv.Read(dialog.FileName);
            if (dirty && MessageBox.Show(this, "Die CSV-Datei ersetzt die ungespeicherte Benutzerliste. Fortfahren?", "CSV importieren", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            BindUsers(users);
            dirty = true;
            SetStatus($"{users.Count} Benutzer importiert · Noch nicht gespeichert");
        });
    }

    private void ExportCsv() => ExecuteUi(() =>
    {
        // Pending edits are committed first so the current cell is included in the export.
        CommitEdits();
        using var dialog = new SaveFileDialog { Filter = "CSV-Dateien (*.csv)|*.csv", FileName = "EasySignature.csv", DefaultExt = "csv", AddExtension = true };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        UserCsv.Write(dialog.FileName, selected);
        SetStatus("CSV-Datei exportiert");
    });

    /// <summary>
    /// Gives the template page a separate list of the current users, including empty rows.
    /// </summary>
    private IReadOnlyList<UserSignatureData> SelectedUsers() => selected.ToList();

    /// <summary>
    /// The dropdown shows ToString, the name plus a suffix such as " · fehlt" for choices that
    /// aren't complete templates.
    /// </summary>
    private sealed record DefaultTemplateChoice(string Name, bool IsComplete, string Description = "")
    {
        public override string ToString() => Name + Description;
    }
}
