/*
 * Checks signature and folder names against Windows naming rules, keeps combined child paths
 * inside their root, and refuses reparse points, throwing InvalidDataException in every case.
 */
using System.Linq;
using System.Text.RegularExpressions;
namespace EasySignature.Core;
public static partial class SafePaths
{
    [GeneratedRegex(@"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\.|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex DeviceName();
    public static void ValidateName(string? name)
    {
        // Device names match with or without an extension, for example NUL or COM1.txt.
        if (string.IsNullOrWhiteSpace(name) || name is "." or ".." || name.Length > 180 || name.EndsWith(' ') ||
            name.EndsWith('.') || name.Any(c => c < ' ' || "<>:\"/\\|?*".Contains(c)) || DeviceName().IsMatch(name))
            throw new InvalidDataException("„" + name + "“ ist kein gültiger Signatur- oder Ordnername.");
    }
    public static string Child(string root, string name)
    {
        ValidateName(name);
        // Giving the root exactly one trailing separator stops the prefix check below from
        // accepting a sibling such as "Signatures2" for the root "Signatures".
        string r = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string p = Path.GetFullPath(Path.Combine(r, name));
        if (!p.StartsWith(r, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Der Pfad liegt außerhalb des Signaturverzeichnisses.");
        return p;
    }
    public static void RejectLink(string path)
    {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("Verknüpfungen werden im Signaturverzeichnis nicht verarbeitet: " + path);
    }
}
