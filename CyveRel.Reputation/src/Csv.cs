/*
 * Splits one CSV line into trimmed fields, keeping commas inside double quotes and dropping the
 * quote characters, so `a, "b,c"` gives ["a", "b,c"].
 */
using System.Text;

namespace CyveRel.Reputation;

/// <summary>Разбор строк CSV abuse.ch ThreatFox / MalwareBazaar (поля в кавычках могут содержать запятые).</summary>
internal static class Csv
{
    public static string[] SplitLine(string line)
    {
        var fields = new List<string>();
        var cur = new StringBuilder();
        var quoted = false;
        foreach (var ch in line)
        {
            if (ch == '"') { quoted = !quoted; continue; }
            if (ch == ',' && !quoted) { fields.Add(cur.ToString().Trim()); cur.Clear(); continue; }
            cur.Append(ch);
        }
        // The last field has no trailing comma, so it is added here; an empty line yields one
        // empty field.
        fields.Add(cur.ToString().Trim());
        return [.. fields];
    }
}
