namespace EasySignature.Core;

internal static class TemplateFiles {
    /// <summary>
    /// Takes the first name that has all formats, then the first with the HTML and text formats
    /// that ForUser reads, then the first with any format. Otherwise it falls back to folderName
    /// even if no file exists.
    /// </summary>
    internal static string SourceName(string directory, string folderName, string defaultName) {
        var names = new[] { folderName, defaultName, "default" }
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // Every name is validated before any file lookup.
        foreach (var name in names) SafePaths.ValidateName(name);

        bool Exists(string name, TemplateFormat format) => File.Exists(SafePaths.Child(directory, name + format.Extension()));
        // Bevorzugt wird ein vollständiger HTML/RTF/TXT-Satz.
        return names.FirstOrDefault(name => Enum.GetValues<TemplateFormat>().All(format => Exists(name, format))) ??
            names.FirstOrDefault(name => new[] { TemplateFormat.Html, TemplateFormat.Text }.All(format => Exists(name, format))) ??
            names.FirstOrDefault(name => Enum.GetValues<TemplateFormat>().Any(format => Exists(name, format))) ??
            folderName;
    }
}
