using System.Text.RegularExpressions;

namespace EasySignature.Core;

/// <summary>Erzeugtes Signatur-HTML mit den zugehörigen Bildern.</summary>
public sealed record SignatureImageOutput(
    string Html,
    IReadOnlyList<SignatureImage> Images
);

/// <summary>Tauscht Bildreferenzen im gerenderten HTML aus.</summary>
public static partial class SignatureImages {

    /// <summary>
    /// Ersetzt Vorlagenbildverweise im gerenderten HTML durch eingebettete Bilder.
    /// Verweise, die nicht aufgelöst werden können, bleiben unverändert.
    /// </summary>
    public static string EmbedReferences(string html, string templateDirectory,
            Func<string, SignatureImage?>? resolveMissing = null) {
        // Cache keyed by the exact reference text, so each distinct reference is read and checked
        // once per call. A picture chosen through resolveMissing serves the same reference again;
        // a skipped reference is asked for again each time it appears.
        var resolved = new Dictionary<string, SignatureImage>(StringComparer.Ordinal);

        return ReplaceSources(html, reference => {
            try {
                if (!resolved.TryGetValue(reference, out var image)) {
                    image = ReadReference(reference, templateDirectory);
                    resolved[reference] = image;
                }

                return image.DataUri;
            } catch (Exception exception) when (exception is IOException or
                    UnauthorizedAccessException or InvalidDataException or
                    ArgumentException or NotSupportedException) {
                // The caller may pick a picture for a reference that cannot be read. Without one,
                // the unchanged return value makes ReplaceSources keep the original attribute text
                // exactly as written.
                if (resolveMissing?.Invoke(reference) is not { } chosen) return reference;
                resolved[reference] = chosen;
                return chosen.DataUri;
            }
        });
    }

    /// <summary>
    /// Übersetzt für Outlook Classic nur interne eingebettete Bilder in Dateireferenzen. Externe,
    /// geteilte und bereits vorhandene Vorlagenbilder bleiben unverändert.
    /// </summary>
    public static SignatureImageOutput ForLocalOutlook(string html, string resourceDirectoryName) {
        SafePaths.ValidateName(resourceDirectoryName);

        var images = new Dictionary<string, SignatureImage>(StringComparer.Ordinal);
        var result = ReplaceSources(html, reference => {
            // Only data URIs become files. Any other reference comes back unchanged, so its
            // attribute is left as it was.
            if (!reference.StartsWith("data:", StringComparison.OrdinalIgnoreCase)) {
                return reference;
            }

            var image = SignatureImage.FromDataUri(reference);
            // The first image with a given file name is kept. Later ones with the same name only
            // reuse its path.
            images.TryAdd(image.FileName, image);
            // The directory name is escaped as one URI segment. The file name is appended as is.
            return Uri.EscapeDataString(resourceDirectoryName) + "/" + image.FileName;
        });

        return new SignatureImageOutput(result, images.Values.ToArray());
    }

    /// <summary>Liest einen lokalen Vorlagenbildverweis innerhalb des Vorlagenordners.</summary>
    public static SignatureImage ReadReference(string reference, string templateDirectory) {
        if (reference.StartsWith("data:", StringComparison.OrdinalIgnoreCase)) {
            return SignatureImage.FromDataUri(reference);
        }

        // Webressourcen werden nicht abgerufen; eine überprüfbare lokale Datei ist erforderlich.
        if (reference.Length == 0 || reference.StartsWith('/') || reference.StartsWith('\\') ||
                Uri.TryCreate(reference, UriKind.Absolute, out _)) {
            throw new InvalidDataException("Bild „" + DisplayReference(reference) +
                "“ bitte als PNG- oder JPEG-Datei importieren.");
        }

        // Query and fragment are cut off before unescaping, so an escaped %3F stays part of the
        // file name. Example: "img/a%20b.png?v=2" becomes "img/a b.png" with local separators.
        var queryIndex = reference.IndexOfAny(['?', '#']);
        var relative = Uri.UnescapeDataString(queryIndex < 0 ? reference : reference[..queryIndex])
            .Replace('/', Path.DirectorySeparatorChar);
        // The trailing separator keeps the prefix check from accepting a sibling folder, such as
        // "Vorlagen2" next to "Vorlagen".
        var root = Path.GetFullPath(templateDirectory).TrimEnd(Path.DirectorySeparatorChar) +
            Path.DirectorySeparatorChar;
        var candidate = Path.GetFullPath(Path.Combine(root, relative));

        if (!candidate.StartsWith(root, StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException(
                "Der Bildverweis liegt außerhalb des Vorlagenordners. Bitte die Bilddatei ausdrücklich auswählen.");
        }

        // Ein von Vorlagenautoren abgelegter Link darf nicht als privilegierter Desktop-Lesezugriff wirken.
        SafePaths.RejectLink(root.TrimEnd(Path.DirectorySeparatorChar));
        // Checks every directory between the root and the file. The root has no trailing separator
        // here, so it never matches the prefix; it is checked just above.
        for (var current = Path.GetDirectoryName(candidate);
                current is not null && current.StartsWith(root, StringComparison.OrdinalIgnoreCase);
                current = Path.GetDirectoryName(current)) {
            SafePaths.RejectLink(current);
        }
        SafePaths.RejectLink(candidate);

        return SignatureImage.Read(candidate);
    }

    /// <summary>
    /// Limits error messages to 160 characters so a long data URI does not flood them.
    /// </summary>
    public static string DisplayReference(string reference) =>
        reference.Length <= 160 ? reference : reference[..160] + "…";

    /// <summary>
    /// Only src attributes inside img and v:imagedata tags are passed to replace.
    /// </summary>
    private static string ReplaceSources(string html, Func<string, string> replace) =>
        ImageTag().Replace(html, tag => SourceAttribute().Replace(tag.Value, attribute => {
            var value = attribute.Groups["double"].Success ?
                         attribute.Groups["double"].Value :
                         attribute.Groups["single"].Success ?
                             attribute.Groups["single"].Value :
                             attribute.Groups["bare"].Value;
            // The value is HTML-decoded before the callback and encoded again afterwards, so
            // "&amp;" in a path matches a real "&".
            var reference = System.Net.WebUtility.HtmlDecode(value);
            var replacement = replace(reference);

            // A changed value is always written with double quotes, whatever quoting the original
            // used.
            return replacement == reference ?
                attribute.Value :
                attribute.Groups["prefix"].Value + "\"" +
                System.Net.WebUtility.HtmlEncode(replacement) + "\"";
        }));

    /// <summary>
    /// Quoted attribute values may contain '&gt;', so a tag ends only at the first '&gt;' outside
    /// quotes.
    /// </summary>
    [GeneratedRegex(
        "<(?:img|v:imagedata)\\b(?:[^>\"']|\"[^\"]*\"|'[^']*')*>",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ImageTag();

    /// <summary>
    /// The lookbehind stops data-src or o:src from matching. An unquoted value ends at whitespace
    /// or '&gt;'.
    /// </summary>
    [GeneratedRegex(
        "(?<prefix>(?<![\\w:-])src\\s*=\\s*)(?:\"(?<double>[^\"]*)\"|'(?<single>[^']*)'|(?<bare>[^\\s>]+))",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex SourceAttribute();
}
