using System.IO;
using System.Text;
using EasySignature.Core;

namespace EasySignature.App;

/// <summary>
/// Writes the HTML preview of a template for one user to a temporary file for the browser.
/// </summary>
internal static class HtmlPreview
{
    /// <summary>
    /// Renders the HTML for the user, embeds its pictures from the template folder and returns the
    /// path of the written file. References that cannot be read stay as written.
    /// </summary>
    internal static string Create(string html, string templateDirectory, UserSignatureData user, string name)
    {
        var rendered = SignatureImages.EmbedReferences(SignatureRenderer.Html(html, user, name, name), templateDirectory);
        var path = SafePaths.Child(Path.Combine(Path.GetTempPath(), "EasySignature-Vorschau"), name + ".htm");
        AtomicFile.WriteText(path, TemplateText.Utf8Html(rendered), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
        return path;
    }
}
