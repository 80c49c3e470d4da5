/*
 * Picks the template folders that apply to a user. It takes folders whose name starts with the
 * display name, otherwise the folder named exactly after the department, otherwise the default
 * folder, and throws when none of these matches. Each result pairs the folder with its file base
 * name and its destination name; the default template is written under the user's display name.
 */
namespace EasySignature.Core;

public sealed record SignatureTemplate(string DirectoryPath, string SourceName, string DestinationName);

public static class TemplateResolver
{
    public static IReadOnlyList<SignatureTemplate> Resolve(string root, UserSignatureData user, string defaultName)
    {
        SafePaths.ValidateName(user.DisplayName);
        SafePaths.ValidateName(defaultName);
        if (!Directory.Exists(root))
        {
            throw new DirectoryNotFoundException("Das Vorlagenverzeichnis fehlt: " + root);
        }

        var all = Directory.GetDirectories(root).Order(StringComparer.OrdinalIgnoreCase).ToArray();
        // This is a prefix match, so display name "Muster" selects both "Muster" and
        // "Muster-Vertrieb".
        var chosen = all.Where(p => Path.GetFileName(p).StartsWith(user.DisplayName, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (chosen.Length == 0 && !string.IsNullOrWhiteSpace(user.Department))
        {
            chosen = all.Where(p => string.Equals(Path.GetFileName(p), user.Department, StringComparison.OrdinalIgnoreCase)).ToArray();
        }

        if (chosen.Length == 0)
        {
            chosen = all.Where(p => string.Equals(Path.GetFileName(p), defaultName, StringComparison.OrdinalIgnoreCase)).ToArray();
        }

        if (chosen.Length == 0)
        {
            throw new DirectoryNotFoundException($"Keine Benutzer-, Abteilungs- oder Standardvorlage „{defaultName}“ gefunden.");
        }

        return chosen.Select(path =>
        {
            // Link and name checks apply only to the chosen folders, not to every folder under the
            // root.
            SafePaths.RejectLink(path);
            var directoryName = Path.GetFileName(path);
            SafePaths.ValidateName(directoryName);
            return new SignatureTemplate(
                path,
                TemplateFiles.SourceName(path, directoryName, defaultName),
                string.Equals(directoryName, defaultName, StringComparison.OrdinalIgnoreCase) ? user.DisplayName : directoryName);
        }).ToArray();
    }
}
