/*
 * Describes one template folder: which of its three format files exist, and the file base name,
 * which falls back to the folder name when none is given.
 */
namespace EasySignature.Core;

public sealed record TemplateInfo(string Name, bool HasRtf, bool HasHtml, bool HasText, string? FileBaseName = null)
{
    public string SourceName => FileBaseName ?? Name;

    public bool IsComplete => HasRtf && HasHtml && HasText;

    public override string ToString() => Name;

    /// <summary>
    /// An unknown enum value throws instead of reporting false.
    /// </summary>
    public bool HasFormat(TemplateFormat format) => format switch
    {
        TemplateFormat.Rtf => HasRtf,
        TemplateFormat.Html => HasHtml,
        TemplateFormat.Text => HasText,
        _ => throw new ArgumentOutOfRangeException(nameof(format))
    };
}
