/*
 * Removes {IF FIELD} … {ENDIF} blocks according to user data. GetRemovals walks the markers in
 * order with a stack, so blocks nest: a block whose field is not blank loses only its two markers,
 * otherwise everything from IF through ENDIF goes. Each removal grows to whole lines when its
 * marker stands alone on a line, and overlapping or touching ranges are merged. Apply deletes the
 * ranges back to front; Validate runs the same checks only for their exceptions.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace EasySignature.Core;

/// <summary>
/// Start and Length are offsets into the original, unmodified content.
/// </summary>
public readonly record struct TemplateRemoval(int Start, int Length);

public static partial class TemplateConditions {
    /// <summary>
    /// The result is discarded; only the exceptions for malformed or unknown conditions matter.
    /// </summary>
    public static void Validate(string content) => GetRemovals(content, new());

    public static string Apply(string content, UserSignatureData user) {
        var removals = GetRemovals(content, user);
        if (removals.Count == 0) return content;
        var result = new StringBuilder(content);
        // Ranges are sorted and disjoint, so deleting from the end keeps every earlier Start
        // valid.
        foreach (var removal in removals.Reverse()) result.Remove(removal.Start, removal.Length);
        return result.ToString();
    }

    public static IReadOnlyList<TemplateRemoval> GetRemovals(string content, UserSignatureData user) {
        var tokens = ConditionToken().Matches(content);
        if (tokens.Count == 0) return [];
        var values = SignatureRenderer.Values(user);
        var stack = new Stack<ConditionStart>();
        var removals = new List<TemplateRemoval>();
        foreach (Match token in tokens) {
            // A marker like "{IF CITY" at a line end still matches because the brace is optional,
            // so it is reported instead of skipped.
            if (!token.Groups["close"].Success)
                throw new InvalidDataException($"Unvollständige Feldbedingung bei Zeichen {token.Index + 1}. Erwartet: {{IF FELD}} … {{ENDIF}}.");
            var field = token.Groups["argument"].Value.Trim();
            if (token.Groups["command"].Value == "IF") {
                if (!values.TryGetValue(field, out var value))
                    throw new InvalidDataException($"Unbekanntes Feld „{field}“ in der Bedingung. Bitte einen der vorhandenen Platzhalter verwenden, z. B. {{IF MOBILENUMBER}}.");
                // Whitespace-only values count as empty, so the block is dropped.
                stack.Push(new(token.Index, token.Length, field, !string.IsNullOrWhiteSpace(value)));
            } else {
                if (field.Length != 0) throw new InvalidDataException("Die schließende Feldbedingung muss genau {ENDIF} lauten.");
                if (!stack.TryPop(out var start)) throw new InvalidDataException("{ENDIF} besitzt keine zugehörige öffnende Feldbedingung {IF FELD}.");
                if (start.Include) {
                    removals.Add(ExpandWholeLine(content, start.Start, start.Length));
                    removals.Add(ExpandWholeLine(content, token.Index, token.Length));
                } else {
                    // One range from IF start to ENDIF end, swallowing nested blocks, whose own
                    // ranges then merge into it.
                    removals.Add(ExpandWholeLine(content, start.Start, token.Index + token.Length - start.Start));
                }
            }
        }
        if (stack.TryPeek(out var unfinished))
            throw new InvalidDataException($"Die Feldbedingung {{IF {unfinished.Field}}} wurde nicht mit {{ENDIF}} geschlossen.");
        // Nach einer Zeilenausweitung können mehrere Bedingungen auf dieselbe Zeile zeigen. Zusammenhängende
        // Auswahlen werden zusammengefasst, damit die spätere Löschung nie in einem bereits entfernten Text liegt.
        var merged = new List<TemplateRemoval>();
        foreach (var removal in removals.OrderBy(r => r.Start).ThenByDescending(r => r.Length)) {
            // Touching ranges merge too: (0,10) and (10,4) become (0,14); (0,10) and (5,3) stay
            // (0,10).
            if (merged.Count > 0 && removal.Start <= merged[^1].Start + merged[^1].Length) {
                var last = merged[^1];
                merged[^1] = new TemplateRemoval(last.Start, Math.Max(last.Start + last.Length, removal.Start + removal.Length) - last.Start);
            } else merged.Add(removal);
        }
        return merged.ToArray();
    }

    /// <summary>
    /// With only spaces or tabs around the marker on its line, the range covers that line plus one
    /// line break; "  {ENDIF}\r\nText" loses "  {ENDIF}\r\n".
    /// </summary>
    private static TemplateRemoval ExpandWholeLine(string content, int start, int length) {
        var end = start + length;
        var lineStart = start;
        while (lineStart > 0 && content[lineStart - 1] is not '\r' and not '\n') lineStart--;
        var lineEnd = end;
        while (lineEnd < content.Length && content[lineEnd] is not '\r' and not '\n') lineEnd++;
        if (!OnlyIndent(content.AsSpan(lineStart, start - lineStart)) || !OnlyIndent(content.AsSpan(end, lineEnd - end))) return new(start, length);
        if (lineEnd < content.Length) {
            // A "\r\n" pair is consumed as one break.
            if (content[lineEnd++] == '\r' && lineEnd < content.Length && content[lineEnd] == '\n') lineEnd++;
        }
        return new(lineStart, lineEnd - lineStart);
    }

    private static bool OnlyIndent(ReadOnlySpan<char> text) {
        foreach (var c in text) if (c is not (' ' or '\t')) return false;
        return true;
    }

    /// <summary>
    /// The argument excludes braces and line breaks, so a marker never spans lines.
    /// </summary>
    [GeneratedRegex(@"\{(?<command>IF|ENDIF)\b(?<argument>[^{}\r\n]*)(?<close>\})?", RegexOptions.CultureInvariant)]
    private static partial Regex ConditionToken();
    private sealed record ConditionStart(int Start, int Length, string Field, bool Include);
}
