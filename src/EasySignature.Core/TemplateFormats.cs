/*
 * Maps each template format to its file extension; any other value throws.
 */
namespace EasySignature.Core;

public static class TemplateFormats {
    public static string Extension(this TemplateFormat format) => format switch {
        TemplateFormat.Rtf => ".rtf",
        TemplateFormat.Html => ".htm",
        TemplateFormat.Text => ".txt",
        _ => throw new ArgumentOutOfRangeException(nameof(format))
    };
}
