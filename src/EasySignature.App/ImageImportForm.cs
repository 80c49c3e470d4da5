using System.Net.Http;
using EasySignature.Core;

namespace EasySignature.App;

/// <summary>
/// A checked picture with the size it is shown in and its alternative text.
/// </summary>
internal sealed record ImportedSignatureImage(SignatureImage Image, int Width, int Height, string AltText);

/// <summary>
/// Picks a PNG or JPEG file, or with allowWebLocation an http or https address, checks the picture
/// through SignatureImage and asks for the display size and the alternative text.
/// </summary>
internal sealed class ImageImportForm : Form
{
    private readonly bool allowWebLocation;
    private readonly TextBox location = new() { Width = 430, AccessibleName = "Bilddatei oder Adresse", Name = "Location" };
    /// <summary>
    /// Minimum 1 keeps the size positive. A picture larger than 20000 pixels starts clamped to that
    /// value in LoadImage.
    /// </summary>
    private readonly NumericUpDown width = new() { Minimum = 1, Maximum = 20000, Value = 1, Width = 100, AccessibleName = "Breite in Pixeln", Name = "ImageWidth" };
    private readonly NumericUpDown height = new() { Minimum = 1, Maximum = 20000, Value = 1, Width = 100, AccessibleName = "Höhe in Pixeln", Name = "ImageHeight" };
    private readonly TextBox altText = new() { Width = 430, AccessibleName = "Alternativtext", Name = "AltText" };
    private readonly Label details = Theme.Label("Noch kein Bild geladen.", 9, color: Theme.Muted);
    private readonly Label error = Theme.Label("", 9, color: Color.FromArgb(159, 52, 45));
    private SignatureImage? image;
    private string? loadedLocation;

    /// <summary>
    /// Null unless the dialog was confirmed with a checked picture.
    /// </summary>
    public ImportedSignatureImage? Result { get; private set; }

    public ImageImportForm(bool allowWebLocation, string? preferredLocation = null)
    {
        this.allowWebLocation = allowWebLocation;
        Text = "Bild einfügen";
        Font = new("Segoe UI", 10);
        ForeColor = Theme.Ink;
        BackColor = Theme.Canvas;
        AutoScaleDimensions = new(96, 96);
        AutoScaleMode = AutoScaleMode.Dpi;
        Size = new(720, 560);
        MinimumSize = new(600, 500);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;
        Padding = new(24);
        location.Text = preferredLocation ?? "";

        var browse = Theme.Button("Durchsuchen …", (_, _) => Browse());
        var load = Theme.Button("Bild laden", (_, _) => Attempt(LoadImage));
        var accept = Theme.Button("Einfügen", (_, _) => Attempt(Accept), true);
        var cancel = Theme.Button("Abbrechen", (_, _) => DialogResult = DialogResult.Cancel);
        cancel.DialogResult = DialogResult.Cancel;
        AcceptButton = accept;
        CancelButton = cancel;
        Controls.Add(Theme.Stack(
            (Theme.Label("Bild einfügen", 18, true), SizeType.AutoSize, 0),
            (Theme.Label(allowWebLocation ? "PNG- oder JPEG-Datei auswählen oder eine http(s)-Adresse angeben." : "PNG- oder JPEG-Datei auswählen.", 9, color: Theme.Muted), SizeType.AutoSize, 0),
            (Theme.Flow(location, browse, load), SizeType.AutoSize, 0),
            (details, SizeType.AutoSize, 0),
            (Theme.Flow(Theme.Label("Breite", 10, true), width, Theme.Label("Höhe", 10, true), height), SizeType.AutoSize, 0),
            (Theme.Flow(Theme.Label("Alternativtext", 10, true), altText), SizeType.AutoSize, 0),
            (error, SizeType.Percent, 100),
            (Theme.Flow(accept, cancel), SizeType.AutoSize, 0)));
    }

    private void Browse()
    {
        using var dialog = new OpenFileDialog { Filter = "Bilder (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg", CheckFileExists = true };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        location.Text = dialog.FileName;
        Attempt(LoadImage);
    }

    /// <summary>
    /// Reads and checks the picture and starts the display size at the picture's own size.
    /// </summary>
    private void LoadImage()
    {
        var value = location.Text.Trim();
        // Cleared first so a failed load leaves no earlier picture behind that Accept could use.
        image = null;
        loadedLocation = null;
        if (value.Length == 0) throw new InvalidDataException("Bitte eine Bilddatei auswählen.");
        // Only absolute http and https addresses count as web locations. Any other text is read as
        // a local file.
        if (Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https")
        {
            if (!allowWebLocation) throw new InvalidDataException("Für RTF-Vorlagen bitte eine lokale Bilddatei auswählen.");
            // The buffer limit makes a larger download fail before the picture check.
            using var client = new HttpClient { MaxResponseContentBufferSize = SignatureImage.MaximumBytes, Timeout = TimeSpan.FromSeconds(30) };
            // Task.Run keeps the awaited download off the UI synchronization context, so blocking
            // on the result cannot deadlock. The dialog still blocks for up to the 30 second
            // timeout, which surfaces as TaskCanceledException.
            image = SignatureImage.FromBytes(Task.Run(() => client.GetByteArrayAsync(uri)).GetAwaiter().GetResult());
        }
        else image = SignatureImage.Read(value);
        // Holds the exact trimmed text that was loaded, so Accept can tell whether the box was
        // edited afterwards.
        loadedLocation = value;
        // Setting Value above Maximum would throw, hence the clamp.
        width.Value = Math.Min(width.Maximum, image.Width);
        height.Value = Math.Min(height.Maximum, image.Height);
        // For example, 1536 bytes show as 1.5 KB, with the current culture's decimal separator.
        details.Text = $"{(image.ContentType == "image/png" ? "PNG" : "JPEG")} · {image.Width} × {image.Height} Pixel · {image.Bytes.Length / 1024.0:0.#} KB";
    }

    private void Accept()
    {
        // Reloads when nothing is loaded or the location changed. A failure throws before Result
        // is set, so the dialog stays open with the message.
        if (image is null || loadedLocation != location.Text.Trim()) LoadImage();
        Result = new ImportedSignatureImage(image!, (int)width.Value, (int)height.Value, altText.Text.Trim());
        DialogResult = DialogResult.OK;
    }

    /// <summary>
    /// Only the listed exception types become a message in the dialog; any other exception
    /// propagates.
    /// </summary>
    private void Attempt(Action action)
    {
        try
        {
            // Cleared first so an old message does not stay after a successful action.
            error.Text = "";
            action();
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException or HttpRequestException or TaskCanceledException or ArgumentException or NotSupportedException)
        {
            error.Text = exception.Message;
        }
    }
}
