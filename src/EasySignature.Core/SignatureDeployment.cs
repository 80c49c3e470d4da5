/*
 * Renders every template of the Windows user and any additional mailboxes into .txt, .rtf and .htm
 * signature files, then publishes them into the destination folder. All reading, rendering and
 * validation of addresses and names happens before anything is written. Output is first built in a
 * GUID-named staging folder inside the destination. Commit then swaps each staged entry into
 * place, keeping replaced entries in a backup folder so a failure can be rolled back. The injected
 * renderRtf delegate is the only RTF rendering step.
 */
using System.Text;

namespace EasySignature.Core;

/// <summary>
/// Raised when rollback itself fails; the staging folder and its .backup copies are left on disk at
/// the given path.
/// </summary>
public sealed class SignatureRecoveryException(string directory, Exception inner) : IOException(
    "Die Signaturausgabe konnte nicht vollständig wiederhergestellt werden. Sicherungsdateien aufbewahrt unter: " + directory, inner);

/// <summary>
/// renderRtf receives the raw RTF template text and the user, and returns the finished RTF.
/// </summary>
public sealed class SignatureDeployment(Func<string, UserSignatureData, string> renderRtf)
{
    public DeploymentResult Deploy(string templateRoot, string destination, UserSignatureData user, AppSettings settings)
        => DeployMailboxes(templateRoot, destination, user, [], settings);
    public DeploymentResult DeployMailboxes(string templateRoot, string destination, UserSignatureData windowsUser, IReadOnlyList<UserSignatureData> additionalMailboxes, AppSettings settings)
    {
        settings.Validate();
        // The Windows user comes first, which fixes the order of documents and of the result
        // lists.
        var users = new[] { windowsUser }.Concat(additionalMailboxes).ToArray();
        var addresses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var candidate in users)
        {
            var address = OutlookEmail.Normalize(candidate.EmailAddress);
            if (address.Length == 0 && candidate != windowsUser) throw new InvalidDataException("Für „" + candidate.DisplayName + "“ fehlt eine gültige E-Mailadresse.");
            if (address.Length > 0 && !addresses.Add(address)) throw new InvalidDataException("Für „" + address + "“ sind mehrere Benutzerdatensätze vorhanden.");
        }
        // Every template is read and rendered here, so a bad template aborts before the
        // destination is touched.
        var documents = users.SelectMany(user => TemplateResolver.Resolve(templateRoot, user, settings.DefaultSignatureName).Select(t =>
        {
            var normalized = OutlookEmail.Normalize(user.EmailAddress);
            // If normalization yields nothing, the trimmed raw address is used. When that is
            // blank, OutputNames adds no suffixed name.
            var ownerAddress = normalized.Length == 0 ? user.EmailAddress.Trim() : normalized;
            return (User: user, Template: t, Names: OutputNames(t.DestinationName, ownerAddress, user == windowsUser).ToArray(), Text: SignatureRenderer.Text(Read(t, ".txt"), user), Rtf: renderRtf(Read(t, ".rtf"), user), Html: Read(t, ".htm"));
        })).ToArray();
        // All documents land in one flat folder, so names must be unique across users, ignoring
        // case.
        var generatedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var d in documents)
            foreach (var name in d.Names)
            {
                SafePaths.ValidateName(name);
                if (!generatedNames.Add(name)) throw new InvalidDataException("Der Signaturname „" + name + "“ ist mehrfach vorhanden.");
            }
        Directory.CreateDirectory(destination); SafePaths.RejectLink(destination);
        // The staging folder lives inside the destination, so Commit's moves stay within one
        // directory tree.
        var stage = Path.Combine(destination, ".easysignature-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(stage);
        // Set only when recovery failed, so finally keeps the staged backups. On success, finally
        // deletes the stage together with the replaced old entries in .backup.
        var committed = false;
        try
        {
            foreach (var d in documents)
            {
                foreach (var name in d.Names)
                {
                    AtomicFile.WriteText(SafePaths.Child(stage, name + ".txt"), d.Text, new UTF8Encoding(true));
                    // Code page 1252 with exception fallback: a character outside that page throws
                    // instead of silently becoming '?'.
                    AtomicFile.WriteText(SafePaths.Child(stage, name + ".rtf"), d.Rtf, Encoding.GetEncoding(1252, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback));
                    var html = SignatureImages.ForLocalOutlook(SignatureRenderer.Html(d.Html, d.User, d.Template.SourceName, name), name + "_files");
                    AtomicFile.WriteText(SafePaths.Child(stage, name + ".htm"), TemplateText.Utf8Html(html.Html), new UTF8Encoding(true));
                    // Resource folders beside the template, under either suffix, are copied under
                    // the output name.
                    foreach (var suffix in new[] { "-Dateien", "_files" })
                    {
                        var templateSiblingDirectory = SafePaths.Child(d.Template.DirectoryPath, d.Template.SourceName + suffix);
                        if (Directory.Exists(templateSiblingDirectory)) CopyDirectory(templateSiblingDirectory, SafePaths.Child(stage, name + suffix));
                    }
                    if (html.Images.Count > 0)
                    {
                        var resources = SafePaths.Child(stage, name + "_files"); Directory.CreateDirectory(resources);
                        foreach (var image in html.Images)
                        {
                            var path = SafePaths.Child(resources, image.FileName);
                            // Image names are content hashes, so a same-named file copied from the
                            // template must hold identical bytes. Equal bytes are simply
                            // rewritten; different bytes are a real collision.
                            if (File.Exists(path) && !File.ReadAllBytes(path).AsSpan().SequenceEqual(image.Bytes)) throw new InvalidDataException("Ein Bilddateiname kollidiert mit einer vorhandenen Vorlagenressource.");
                            AtomicFile.Write(path, stream => stream.Write(image.Bytes));
                        }
                    }
                }
            }
            Commit(stage, destination);
        }
        catch (SignatureRecoveryException) { committed = true; throw; }
        finally { if (!committed && Directory.Exists(stage)) Directory.Delete(stage, true); }
        // Windows-user documents are reported by base name, others by their last name, which is
        // the suffixed one whenever an address exists.
        return new DeploymentResult(documents.Select(d => d.User == windowsUser ? d.Template.DestinationName : d.Names[^1]).ToArray()) { Mailboxes = users.Select(user => new MailboxSignatures(user.EmailAddress, documents.Where(d => d.User == user).Select(d => d.Names[^1]).ToArray())).ToArray() };
    }
    private static string Read(SignatureTemplate template, string extension) { var path = SafePaths.Child(template.DirectoryPath, template.SourceName + extension); SafePaths.RejectLink(path); return TemplateText.Read(path); }
    private static IEnumerable<string> OutputNames(string name, string email, bool includeBaseName)
    {
        if (includeBaseName) yield return name;
        if (!string.IsNullOrWhiteSpace(email)) yield return name + " (" + email + ")";
    }
    /// <summary>
    /// Recursive copy that rejects links. File.Copy without overwrite throws if a target file
    /// already exists.
    /// </summary>
    private static void CopyDirectory(string source, string target)
    {
        SafePaths.RejectLink(source); Directory.CreateDirectory(target);
        foreach (var file in Directory.GetFiles(source)) { SafePaths.RejectLink(file); File.Copy(file, SafePaths.Child(target, Path.GetFileName(file))); }
        foreach (var directory in Directory.GetDirectories(source)) CopyDirectory(directory, SafePaths.Child(target, Path.GetFileName(directory)));
    }
    private static void Commit(string stage, string target)
    {
        // Staged entries are listed before .backup is created, so the backup folder itself is
        // never moved into the destination.
        var staged = Directory.GetFileSystemEntries(stage); var backup = Path.Combine(stage, ".backup"); Directory.CreateDirectory(backup);
        var moved = new List<(string Live, string? Backup)>();
        try
        {
            foreach (var entry in staged)
            {
                // An existing live entry is moved aside before the staged one takes its place. The
                // pair is recorded before the second move, so rollback also covers that move
                // failing.
                var live = SafePaths.Child(target, Path.GetFileName(entry)); string? old = null; if (File.Exists(live) || Directory.Exists(live)) { SafePaths.RejectLink(live); old = SafePaths.Child(backup, Path.GetFileName(entry)); Move(live, old); }
                moved.Add((live, old)); Move(entry, live);
            }
        }
        catch (Exception ex)
        {
            var failures = new List<Exception>();
            // Undo in reverse: remove what was placed, then restore the backup. Every failure is
            // collected so the remaining entries are still attempted.
            foreach (var (live, old) in moved.AsEnumerable().Reverse()) try { if (Directory.Exists(live)) Directory.Delete(live, true); else if (File.Exists(live)) File.Delete(live); if (old is not null) Move(old, live); } catch (Exception cleanup) { failures.Add(cleanup); }
            // The original error comes first in the aggregate, followed by each rollback failure.
            if (failures.Count > 0) throw new SignatureRecoveryException(stage, new AggregateException([ex, ..failures]));
            // Everything was restored, so the original error propagates and finally deletes the
            // stage.
            throw;
        }
    }
    private static void Move(string source, string target) { if (Directory.Exists(source)) Directory.Move(source, target); else File.Move(source, target); }
}
