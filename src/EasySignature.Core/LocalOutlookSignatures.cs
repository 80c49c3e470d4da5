namespace EasySignature.Core;
/// <summary>Reads complete Outlook signature names without interpreting filesystem reparse points.</summary>
public static class LocalOutlookSignatures
{
    /// <summary>
    /// Returns an empty list when the folder does not exist. A name counts only if .htm, .rtf and
    /// .txt parts all exist, none is a link, and none is empty.
    /// </summary>
    public static IReadOnlyList<string> ReadCompleteNames(string directory)
    {
        if (!Directory.Exists(directory)) return Array.Empty<string>();

        // The selected Signatures folder and each signature part are user-controlled. A linked folder or
        // file could mislead the policy planner by pointing outside the chosen profile or by making a
        // symbolic link appear to be a signature part, so links are rejected and only non-empty parts count.
        SafePaths.RejectLink(directory);
        return Directory.GetFiles(directory, "*.htm")
            .Select(Path.GetFileNameWithoutExtension).OfType<string>()
            .Where(name => new[] { ".htm", ".rtf", ".txt" }.All(extension =>
            {
                // Child validates the name and throws, so one invalid file name aborts the whole
                // read rather than skipping that file.
                string path = SafePaths.Child(directory, name + extension);
                if (!File.Exists(path)) return false;
                // A linked part throws instead of being skipped.
                SafePaths.RejectLink(path);
                return new FileInfo(path).Length > 0;
            }))
            .Order(StringComparer.OrdinalIgnoreCase).ToArray();
    }
}
