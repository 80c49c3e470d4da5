using System.Text;

namespace EasySignature.Core;

/// <summary>
/// The user list as a CSV file: a header row with the field names, one row per user, separated by
/// ';' and quoted where needed, UTF-8.
/// </summary>
public static class UserCsv
{
    private const char Separator = ';';

    public static IReadOnlyList<UserSignatureData> Read(string path)
    {
        // The byte order mark that Write emits is consumed when the file is read here.
        var rows = Parse(File.ReadAllText(path, Encoding.UTF8));
        if (rows.Count == 0) return [];
        // A header cell matches a field by property name or by caption, trimmed and ignoring case.
        // An unknown header stops the read and reports its line.
        var columns = rows[0].Cells.Select(name => UserFields.All.FirstOrDefault(f =>
            f.PropertyName.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase) || f.Caption.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidDataException($"Zeile {rows[0].Line}: Unbekannte Spalte „{name}“.")).ToArray();
        var users = new List<UserSignatureData>();
        foreach (var row in rows.Skip(1))
        {
            // Entirely blank rows, such as a trailing empty line, are skipped.
            if (row.Cells.All(string.IsNullOrWhiteSpace)) continue;
            // A row with too many or too few cells fails instead of shifting values into the wrong
            // fields.
            if (row.Cells.Count != columns.Length)
                throw new InvalidDataException($"Zeile {row.Line}: {row.Cells.Count} Werte statt {columns.Length}.");
            var user = new UserSignatureData();
            for (var i = 0; i < columns.Length; i++) columns[i].Write(user, row.Cells[i]);
            users.Add(user);
        }
        return users;
    }

    public static void Write(string path, IEnumerable<UserSignatureData> users)
    {
        var text = new StringBuilder();
        AppendRow(text, UserFields.All.Select(f => f.PropertyName));
        // Empty users are not written, so a save followed by a read drops them.
        foreach (var user in users.Where(u => !UserFields.IsEmpty(u)))
            AppendRow(text, UserFields.All.Select(f => f.Read(user)));
        // The byte order mark lets programs that open the file recognise it as UTF-8.
        AtomicFile.WriteText(path, text.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
    }

    private static void AppendRow(StringBuilder text, IEnumerable<string> cells)
    {
        // A cell containing a separator, a quote or a line break is quoted, with inner quotes
        // doubled: a"b;c becomes "a""b;c".
        text.Append(string.Join(Separator.ToString(), cells.Select(cell =>
            cell.IndexOfAny([Separator, '"', '\r', '\n']) < 0 ? cell : "\"" + cell.Replace("\"", "\"\"") + "\""))).Append("\r\n");
    }

    /// <summary>
    /// Splits the text into rows of cells. A quoted cell may hold separators, doubled quotes and
    /// line breaks; each row keeps the line it starts on for error messages.
    /// </summary>
    private static List<(int Line, List<string> Cells)> Parse(string text)
    {
        var rows = new List<(int Line, List<string> Cells)>();
        var line = 1;
        var position = 0;
        // Empty text gives no rows. A final line break ends the text without adding an empty row.
        while (position < text.Length)
        {
            // Kept apart from line because line breaks inside quoted cells advance line while the
            // row is being read.
            var start = line;
            var cells = new List<string>();
            var cell = new StringBuilder();
            var quoted = false;
            while (true)
            {
                if (position >= text.Length)
                {
                    if (quoted) throw new InvalidDataException($"Zeile {start}: Ein Anführungszeichen wird nicht geschlossen.");
                    break;
                }
                var c = text[position++];
                if (quoted)
                {
                    // Inside a quoted cell a doubled quote stands for one literal quote.
                    if (c == '"' && position < text.Length && text[position] == '"') { cell.Append('"'); position++; }
                    else if (c == '"')
                    {
                        quoted = false;
                        // After a closing quote only a separator, a line break or the end of the
                        // text may follow.
                        if (position < text.Length && text[position] is not (Separator or '\r' or '\n'))
                            throw new InvalidDataException($"Zeile {line}: Nach einem schließenden Anführungszeichen muss ein Trennzeichen folgen.");
                    }
                    else
                    {
                        // Counts line feeds inside quotes so that later rows report their real
                        // line.
                        if (c == '\n') line++;
                        cell.Append(c);
                    }
                }
                else if (c == '"' && cell.Length == 0) quoted = true;
                else if (c == '"') throw new InvalidDataException($"Zeile {line}: Anführungszeichen mitten im Wert.");
                else if (c == Separator) { cells.Add(cell.ToString()); cell.Clear(); }
                else if (c is '\r' or '\n')
                {
                    // CRLF counts as one line break; a lone CR or a lone LF also ends the row.
                    if (c == '\r' && position < text.Length && text[position] == '\n') position++;
                    line++;
                    break;
                }
                else cell.Append(c);
            }
            // The last cell is always added, so "a;" gives two cells, the second one empty.
            cells.Add(cell.ToString());
            rows.Add((start, cells));
        }
        return rows;
    }
}
