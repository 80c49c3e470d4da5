/*
 * Fills user fields into signature templates. Both Text and Html first strip conditional blocks
 * through TemplateConditions, then replace {NAME} placeholders from the Values map, leaving
 * unknown names as written. Html also renames the companion folder reference from sourceName to
 * targetName and HTML-encodes inserted values. Values is shared with TemplateConditions, so
 * conditions and placeholders accept the same field names.
 */
using System.Net;
using System.Text.RegularExpressions;

namespace EasySignature.Core;

public static partial class SignatureRenderer {
    /// <summary>
    /// Null fields become empty strings, so a missing value renders as nothing and counts as blank
    /// in {IF …}; keys compare ordinally and case-sensitively.
    /// </summary>
    internal static Dictionary<string, string> Values(UserSignatureData u) => new(StringComparer.Ordinal) {
        ["FIRSTNAME"] = u.FirstName ?? "", ["LASTNAME"] = u.LastName ?? "", ["PHONENUMBER"] = u.PhoneNumber ?? "",
        ["EMAILADDRESS"] = u.EmailAddress ?? "", ["MOBILENUMBER"] = u.MobileNumber ?? "", ["FAXNUMBER"] = u.FaxNumber ?? "",
        ["POSITION"] = u.Position ?? "", ["DEPARTMENT"] = u.Department ?? "", ["TITLE"] = u.Title ?? "", ["COMPANY"] = u.Company ?? "",
        ["STATE"] = u.State ?? "", ["CITY"] = u.City ?? "", ["COUNTRY"] = u.Country ?? "", ["POSTALCODE"] = u.PostalCode ?? ""
    };

    public static string Text(string content, UserSignatureData user) {
        var values = Values(user);
        content = TemplateConditions.Apply(content, user);
        // For example {CITY} becomes the city and {FOO} stays "{FOO}".
        return TextPlaceholder().Replace(content, m => values.GetValueOrDefault(m.Groups[1].Value, m.Value));
    }

    public static string Html(string content, UserSignatureData user, string sourceName, string targetName) {
        content = TemplateConditions.Apply(content, user);
        // Both the plain and the percent-escaped folder name are rewritten, for text and for
        // escaped src values.
        foreach (var suffix in new[] { "-Dateien", "_files" }) {
            content = content.Replace(sourceName + suffix, WebUtility.HtmlEncode(targetName + suffix), StringComparison.OrdinalIgnoreCase);
            content = content.Replace(Uri.EscapeDataString(sourceName + suffix), Uri.EscapeDataString(targetName + suffix), StringComparison.OrdinalIgnoreCase);
        }
        var values = Values(user);
        // Placeholders are filled after the folder rename, so a user value containing the source
        // folder name is not rewritten.
        return TextPlaceholder().Replace(content, m => values.TryGetValue(m.Groups[1].Value, out var v) ? WebUtility.HtmlEncode(v) : m.Value);
    }

    /// <summary>
    /// Only uppercase ASCII letters match, so {city} or {CITY2} stay untouched.
    /// </summary>
    [GeneratedRegex(@"\{([A-Z]+)\}", RegexOptions.CultureInvariant)] private static partial Regex TextPlaceholder();
}
