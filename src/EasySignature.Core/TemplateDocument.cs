/*
 * Manages signature template folders kept under a "Signatures" directory inside the application
 * directory. It lists them, resolves and loads one format's file, saves edits with conflict
 * detection and a backup, and copies a whole template under a new name. A TemplateDocument keeps
 * the bytes that were read at load time. Save compares the file on disk against those bytes before
 * it writes, so a document must come from Load or from an earlier Save of a repository on the same
 * directory. Copy builds the new template in a work folder, renames the top-level files and
 * resource folders, and rewrites HTML/XML references that point at the old names.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace EasySignature.Core;

/// <summary>
/// Pairs the raw bytes read from disk with their decoded text; the bytes are the snapshot that Save
/// compares against to detect changes made outside the editor.
/// </summary>
public sealed class TemplateDocument
{
    public string Name { get; }
    public TemplateFormat Format { get; }
    public string Content { get; }
    public string FileName => Path.GetFileName(FilePath);
    /// <summary>
    /// Save hashes these against the current file contents, and any mismatch is reported as a
    /// conflict.
    /// </summary>
    internal byte[] OriginalBytes { get; }
    internal string FilePath { get; }

    internal TemplateDocument(string name, TemplateFormat format, byte[] bytes, string filePath)
    {
        Name = name;
        Format = format;
        OriginalBytes = bytes;
        FilePath = filePath;
        // Content is derived from the bytes, and Save skips writing entirely when the edited text
        // equals it.
        Content = TemplateText.Decode(bytes);
    }
}

/// <summary>
/// BackupPath is null when Save found the text unchanged and wrote nothing.
/// </summary>
public sealed record TemplateSaveResult(TemplateDocument Document, string? BackupPath);

/// <summary>
/// Thrown when the file on disk no longer matches the loaded snapshot or has disappeared; deriving
/// from IOException lets callers that handle I/O errors catch it too.
/// </summary>
public sealed class TemplateConflictException(string name) : IOException(
    $"Die Vorlage „{name}“ wurde außerhalb des Editors geändert oder entfernt. Bitte neu laden; Ihre Eingaben wurden nicht gespeichert.");

public sealed partial class TemplateRepository(string applicationDirectory)
{
    /// <summary>
    /// Normalised once; settings, backups and the copy work folder all live beneath it.
    /// </summary>
    private readonly string applicationRoot = Path.GetFullPath(applicationDirectory);
    public string RootDirectory { get; } = Path.Combine(Path.GetFullPath(applicationDirectory), "Signatures");
    /// <summary>
    /// Save assembles the same Backups/Templates layout step by step with link checks rather than
    /// reading this property.
    /// </summary>
    public string BackupDirectory { get; } = Path.Combine(Path.GetFullPath(applicationDirectory), "Backups", "Templates");

    /// <summary>
    /// Returns an empty list when the Signatures folder is missing; otherwise a single folder with
    /// an invalid name or a link in place makes the whole call throw.
    /// </summary>
    public IReadOnlyList<TemplateInfo> List()
    {
        if (!Directory.Exists(RootDirectory))
        {
            return [];
        }

        SafePaths.RejectLink(RootDirectory);
        // The default name is read from settings once per call and lets TemplateFiles.SourceName
        // pick each folder's file base name.
        var defaultName = new SettingsRepository(applicationRoot).Load().DefaultSignatureName;
        return Directory.GetDirectories(RootDirectory).Order(StringComparer.OrdinalIgnoreCase).Select(path =>
        {
            SafePaths.RejectLink(path);
            var name = Path.GetFileName(path);
            ValidateName(name);
            var sourceName = TemplateFiles.SourceName(path, name, defaultName);
            // A format counts as present only if the file named after the source base name exists;
            // a link in its place throws instead of reporting false.
            bool Has(string extension)
            {
                var file = SafePaths.Child(path, sourceName + extension);
                if (!File.Exists(file))
                {
                    return false;
                }

                SafePaths.RejectLink(file);
                return true;
            }
            return new TemplateInfo(name, Has(".rtf"), Has(".htm"), Has(".txt"), sourceName);
        }).ToArray();
    }

    /// <summary>
    /// Validates the name and rejects links on both the Signatures root and the template folder
    /// before returning the folder path.
    /// </summary>
    public string GetDirectoryPath(string name)
    {
        ValidateName(name);
        SafePaths.RejectLink(RootDirectory);
        var directory = SafePaths.Child(RootDirectory, name);
        SafePaths.RejectLink(directory);
        return directory;
    }

    public string GetFilePath(string name, TemplateFormat format)
    {
        var directory = GetDirectoryPath(name);
        // The file base name can differ from the template name, so it is resolved through
        // TemplateFiles.SourceName with the current default name from settings.
        var sourceName = TemplateFiles.SourceName(directory, name, new SettingsRepository(applicationRoot).Load().DefaultSignatureName);
        var file = SafePaths.Child(directory, sourceName + TemplateFormats.Extension(format));
        SafePaths.RejectLink(file);
        return file;
    }

    public TemplateDocument Load(string name, TemplateFormat format)
    {
        var path = GetFilePath(name, format);
        return new TemplateDocument(name, format, File.ReadAllBytes(path), path);
    }

    public TemplateSaveResult Save(TemplateDocument document, string content)
    {
        string path;
        try
        {
            // Not-found errors here mean the template was removed after loading, so they are
            // reported as a conflict.
            path = GetFilePath(document.Name, document.Format);
        }
        catch (FileNotFoundException)
        {
            throw new TemplateConflictException(document.Name);
        }
        catch (DirectoryNotFoundException)
        {
            throw new TemplateConflictException(document.Name);
        }

        // Resolving again can give another file if the folder or the default name in settings
        // changed since loading; such a document is refused.
        if (!string.Equals(path, document.FilePath, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Das Dokument gehört zu einem anderen Vorlagenverzeichnis.");
        }

        // Other processes may read or delete the file while this handle is open, but they cannot
        // write to it.
        using var current = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        // The checked cast makes a file larger than int.MaxValue bytes throw OverflowException
        // instead of being truncated.
        var currentBytes = new byte[checked((int)current.Length)];
        current.ReadExactly(currentBytes);
        // Any byte difference from the loaded snapshot, compared by SHA-256 hash, counts as an
        // outside edit.
        if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(currentBytes), SHA256.HashData(document.OriginalBytes)))
        {
            throw new TemplateConflictException(document.Name);
        }

        // Unchanged text returns the same document with no backup and no write.
        if (content == document.Content)
        {
            return new TemplateSaveResult(document, null);
        }

        // Encoding happens before any file is touched, so RTF text with characters outside code
        // page 1252 fails without leaving a backup behind.
        var bytes = Encode(document.Format, content);
        EnsureDirectory(applicationRoot);
        var backup = SafePaths.Child(EnsureChildDirectory(EnsureChildDirectory(EnsureChildDirectory(EnsureChildDirectory(applicationRoot, "Backups"), "Templates"), DateTime.UtcNow.ToString("yyyyMMdd-HHmmssfff") + "-" + Guid.NewGuid().ToString("N")), document.Name), document.FileName);
        // CreateNew refuses to overwrite, and the flush to disk makes the backup durable before
        // the original is replaced.
        using (var stream = new FileStream(backup, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            stream.Write(currentBytes);
            stream.Flush(flushToDisk: true);
        }

        // The file is read again after the backup to catch a change made between the first read
        // and now.
        if (!File.ReadAllBytes(path).AsSpan().SequenceEqual(currentBytes))
        {
            throw new TemplateConflictException(document.Name);
        }

        current.Dispose();
        // The replacement goes through AtomicFile.Write only after the read handle has been
        // released.
        AtomicFile.Write(path, stream => stream.Write(bytes));
        // The returned document carries the bytes just written, so a later Save compares against
        // them.
        return new TemplateSaveResult(new TemplateDocument(document.Name, document.Format, bytes, path), backup);
    }

    public TemplateInfo Copy(string sourceName, string targetName)
    {
        ValidateName(targetName);
        var source = GetDirectoryPath(sourceName);
        // The old file base name drives both the renaming of top-level files and the rewriting of
        // references.
        var oldBase = TemplateFiles.SourceName(source, sourceName, new SettingsRepository(applicationRoot).Load().DefaultSignatureName);
        var target = SafePaths.Child(RootDirectory, targetName);
        // The target name must not be in use by either a file or a folder.
        if (File.Exists(target) || Directory.Exists(target))
        {
            throw new IOException($"Eine Vorlage oder Datei mit dem Namen „{targetName}“ ist bereits vorhanden.");
        }

        EnsureDirectory(applicationRoot);
        // Each copy gets its own GUID-named folder under .template-work, so concurrent copies do
        // not collide.
        var work = SafePaths.Child(EnsureChildDirectory(applicationRoot, ".template-work"), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        try
        {
            CopyDirectory(source, work, oldBase, targetName, topLevel: true);
            // The new template appears under Signatures only once the whole copy has succeeded;
            // after a failure the finally block deletes the half-built work folder.
            Directory.Move(work, target);
        }
        finally
        {
            if (Directory.Exists(work))
            {
                Directory.Delete(work, recursive: true);
            }
        }

        // List re-checks every template folder, so an invalid neighbouring folder makes this throw
        // even after the copy succeeded.
        return List().Single(t => string.Equals(t.Name, targetName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The name also serves as a file base name, so it must stay valid with each format's extension
    /// appended.
    /// </summary>
    public static void ValidateName(string name)
    {
        SafePaths.ValidateName(name);
        foreach (TemplateFormat format in Enum.GetValues<TemplateFormat>())
        {
            SafePaths.ValidateName(name + TemplateFormats.Extension(format));
        }
    }

    /// <summary>
    /// Creates the folder if it is missing, and checks for a link after creation as well.
    /// </summary>
    private static void EnsureDirectory(string path)
    {
        if (Directory.Exists(path))
        {
            SafePaths.RejectLink(path);
        }
        else
        {
            Directory.CreateDirectory(path);
        }

        SafePaths.RejectLink(path);
    }

    private static string EnsureChildDirectory(string root, string name)
    {
        var directory = SafePaths.Child(root, name);
        EnsureDirectory(directory);
        return directory;
    }

    /// <summary>
    /// RTF is written in code page 1252, and its exception fallback makes characters it cannot
    /// represent throw; registering the code-pages provider makes 1252 available. HTML and text are
    /// written as UTF-8 with a byte order mark, and HTML first passes through
    /// TemplateText.Utf8Html.
    /// </summary>
    private static byte[] Encode(TemplateFormat format, string content)
    {
        if (format == TemplateFormat.Rtf)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(1252, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback).GetBytes(content);
        }

        var utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: true);
        if (format == TemplateFormat.Html)
        {
            content = TemplateText.Utf8Html(content);
        }

        var preamble = utf8.GetPreamble();
        var body = utf8.GetBytes(content);
        // GetBytes does not emit the preamble, so the byte order mark is prepended explicitly.
        return [.. preamble, .. body];
    }

    private static void CopyDirectory(string source, string target, string oldName, string newName, bool topLevel)
    {
        SafePaths.RejectLink(source);
        foreach (var file in Directory.GetFiles(source))
        {
            SafePaths.RejectLink(file);
            var sourceName = Path.GetFileName(file);
            // Only top-level files are renamed. For example, with oldName "Alt" and newName "Neu",
            // "Alt.htm" becomes "Neu.htm", while "Alt.htm.bak" keeps its name.
            if (topLevel)
            {
                foreach (TemplateFormat format in Enum.GetValues<TemplateFormat>())
                {
                    if (string.Equals(sourceName, oldName + TemplateFormats.Extension(format), StringComparison.OrdinalIgnoreCase))
                    {
                        sourceName = newName + TemplateFormats.Extension(format);
                    }
                }
            }

            var destination = SafePaths.Child(target, sourceName);
            var extension = Path.GetExtension(file);
            // Only .htm, .html and .xml files are decoded and rewritten; every other file is
            // copied byte for byte.
            if (extension.Equals(".htm", StringComparison.OrdinalIgnoreCase) ||
                extension.Equals(".html", StringComparison.OrdinalIgnoreCase) ||
                extension.Equals(".xml", StringComparison.OrdinalIgnoreCase))
            {
                var originalBytes = File.ReadAllBytes(file);
                var text = TemplateText.Decode(originalBytes);
                var rewritten = RewriteReferences(text, oldName, newName);
                if (rewritten == text)
                {
                    // Preserve untouched original bytes, including their encoding declaration.
                    File.WriteAllBytes(destination, originalBytes);
                }
                else
                {
                    // Converting a rewritten file to UTF-8 must update its declaration.
                    rewritten = TemplateText.Utf8Html(rewritten);
                    // This sets the XML declaration's encoding to utf-8 and keeps its original
                    // quote character, e.g. encoding='windows-1252' becomes encoding='utf-8'.
                    rewritten = XmlEncoding().Replace(rewritten, "${prefix}utf-8${quote}");
                    // The Text format writes UTF-8 with a byte order mark without running Utf8Html
                    // a second time.
                    File.WriteAllBytes(destination, Encode(TemplateFormat.Text, rewritten));
                }
            }
            else
            {
                File.Copy(file, destination);
            }
        }

        foreach (var directory in Directory.GetDirectories(source))
        {
            SafePaths.RejectLink(directory);
            var sourceName = Path.GetFileName(directory);
            if (topLevel)
            {
                // Top-level resource folders follow the rename, e.g. "Alt-Dateien" becomes
                // "Neu-Dateien" and "Alt_files" becomes "Neu_files".
                foreach (var suffix in new[] { "-Dateien", "_files" })
                {
                    if (string.Equals(sourceName, oldName + suffix, StringComparison.OrdinalIgnoreCase))
                    {
                        sourceName = newName + suffix;
                    }
                }
            }

            var destination = SafePaths.Child(target, sourceName);
            Directory.CreateDirectory(destination);
            // Deeper folders keep their names, but HTML/XML files inside them still have their
            // references rewritten.
            CopyDirectory(directory, destination, oldName, newName, topLevel: false);
        }
    }

    /// <summary>
    /// Works in two passes. Changed href/src/background attributes are HTML-decoded, then
    /// re-encoded and always written double-quoted. Changed CSS url(...) values are then written as
    /// url('...').
    /// </summary>
    private static string RewriteReferences(string content, string oldName, string newName)
    {
        var rewritten = ReferenceAttribute().Replace(content, match =>
        {
            var value = System.Net.WebUtility.HtmlDecode(AttributeValue(match));
            var replacement = RewriteReference(value, oldName, newName);
            return replacement == value ? match.Value :
                match.Groups["prefix"].Value + "\"" + System.Net.WebUtility.HtmlEncode(replacement) + "\"";
        });
        return CssUrl().Replace(rewritten, match =>
        {
            var value = AttributeValue(match);
            var replacement = RewriteReference(value, oldName, newName, encode: true);
            return replacement == value ? match.Value : "url('" + replacement + "')";
        });
    }

    /// <summary>
    /// Returns whichever of the double-quoted, single-quoted or bare groups matched.
    /// </summary>
    private static string AttributeValue(Match match)
        => match.Groups["double"].Success ? match.Groups["double"].Value :
            match.Groups["single"].Success ? match.Groups["single"].Value : match.Groups["bare"].Value;

    private static string RewriteReference(string value, string oldName, string newName, bool encode = false)
    {
        // A Word UNC path intentionally begins with slashes; never mistake its
        // first share name for a sibling template fragment.
        if (value.StartsWith('/') || value.StartsWith('\\') ||
            Uri.TryCreate(value, UriKind.Absolute, out _))
        {
            return value;
        }

        // Everything from the first ? or # onward is appended back unchanged.
        var queryIndex = value.IndexOfAny(['?', '#']);
        var path = queryIndex < 0 ? value : value[..queryIndex];
        var suffix = queryIndex < 0 ? "" : value[queryIndex..];

        // Rewrite only filenames/sibling resource directories.  Applying one
        // blanket replacement to the complete URI would also change the host,
        // query token, or an unrelated directory with the same spelling.
        return PathSegment().Replace(path, match =>
        {
            // Segments are unescaped before comparison, so "Alt%20Vorlage.htm" matches oldName
            // "Alt Vorlage", and the replacement comes back escaped as "Neu%20Vorlage.htm".
            var segment = Uri.UnescapeDataString(match.Value);
            foreach (var knownSuffix in new[] { ".htm", ".rtf", ".txt", "-Dateien", "_files" })
            {
                if (string.Equals(segment, oldName + knownSuffix, StringComparison.OrdinalIgnoreCase))
                {
                    // Keep even an invalid name inside its one intended URI segment.
                    return Uri.EscapeDataString(newName + knownSuffix);
                }
            }

            return match.Value;
        }) + suffix;
    }

    /// <summary>
    /// Allows a namespace prefix such as "o:" before href/src/background, and a double-quoted,
    /// single-quoted or unquoted value.
    /// </summary>
    [GeneratedRegex(
        @"(?<prefix>\b(?:[\w.-]+:)?(?:href|src|background)\s*=\s*)(?:""(?<double>[^""]*)""|'(?<single>[^']*)'|(?<bare>[^\s>]+))",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ReferenceAttribute();

    [GeneratedRegex(
        @"\burl\s*\(\s*(?:""(?<double>[^""]*)""|'(?<single>[^']*)'|(?<bare>[^)\s]+))\s*\)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex CssUrl();

    /// <summary>
    /// Each match is one run of characters between forward or back slashes.
    /// </summary>
    [GeneratedRegex("[^/\\\\]+",
        RegexOptions.CultureInvariant)]
    private static partial Regex PathSegment();

    /// <summary>
    /// The backreference requires the closing quote to match the opening one.
    /// </summary>
    [GeneratedRegex("(?<prefix><\\?xml\\b[^>]*\\bencoding\\s*=\\s*(?<quote>['\"]))[^'\"]+\\k<quote>",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex XmlEncoding();
}
