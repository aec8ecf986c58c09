/*
 * Turns a scan summary and report metadata into two outputs: an indented JSON document and a
 * single-file HTML page. Both builders index findings by StableId, join each artifact to its
 * finding, and rank artifacts by score from highest to lowest. An artifact without a finding
 * counts as green with score 0. The HTML builder also filters red and yellow items into an
 * attention table and groups the whole ranked list by category. Every data string placed in the
 * HTML passes through H for encoding.
 */
using System.Net;
using System.Text.Json;

namespace CyveRel.Core;

/// <summary>
/// Экспортирует ScanSummary в читаемый HTML-отчёт и машинный JSON.
/// Намеренно без внешних зависимостей: HTML самодостаточен и печатается в PDF из браузера.
/// </summary>
public sealed class ReportExporter
{
    /// <summary>
    /// A single static instance is shared by every BuildJson call. No naming policy is set, so JSON
    /// property names keep their C# spelling.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private static Dictionary<string, Finding> IndexFindings(ScanSummary s)
    {
        var idx = new Dictionary<string, Finding>(s.Findings.Count);
        // Assigning through the indexer instead of calling Add means a duplicate StableId does not
        // throw; the last finding in the list wins.
        foreach (var f in s.Findings) idx[f.StableId] = f;
        return idx;
    }

    /// <summary>Полный JSON-отчёт (инвентарь + вердикты + изменения + мета).</summary>
    public string BuildJson(ScanSummary s, ReportMeta meta)
    {
        var findings = IndexFindings(s);
        // OrderByDescending is a stable sort, so artifacts with equal scores keep their order from
        // s.Artifacts.
        var items = s.Artifacts.Select(a =>
        {
            // When no finding exists, f stays null, and the fallbacks below yield "green", 0, an
            // empty array and a null explanation. For example, RiskLevel.Red becomes "red".
            findings.TryGetValue(a.StableId, out var f);
            return new
            {
                a.Category, a.Name, a.Location, a.TargetPath, a.CommandLine,
                a.Publisher, a.Signed, a.SignatureStatus,
                a.Sha256, a.Verdict, a.Family, a.MatchSource,
                Risk = f?.Risk.ToString().ToLowerInvariant() ?? "green",
                Score = f?.Score ?? 0,
                ReasonCodes = f?.ReasonCodes ?? Array.Empty<string>(),
                Explanation = f?.Explanation
            };
        }).OrderByDescending(x => x.Score).ToList();

        // Changes is a lazy Select, so the serializer enumerates it during Serialize. The enum
        // Type is turned into its name instead of a number.
        var doc = new
        {
            Meta = meta,
            Summary = new { s.ArtifactCount, s.RedCount, s.YellowCount, s.ChangeCount },
            Changes = s.Changes.Select(c => new { c.Category, c.Name, Type = c.Type.ToString(), c.OldValue, c.NewValue }),
            Artifacts = items
        };
        return JsonSerializer.Serialize(doc, Json);
    }

    /// <summary>Самодостаточный HTML-отчёт (один файл, печать в PDF из браузера).</summary>
    public string BuildHtml(ScanSummary s, ReportMeta meta)
    {
        var findings = IndexFindings(s);
        // GetValueOrDefault returns null for artifacts without a finding, and those sort as score
        // 0.
        var ranked = s.Artifacts
            .Select(a => (a, f: findings.GetValueOrDefault(a.StableId)))
            .OrderByDescending(x => x.f?.Score ?? 0)
            .ToList();
        // A null f fails the property pattern, so only artifacts that have a red or yellow finding
        // reach the attention table.
        var suspicious = ranked.Where(x => x.f is { Risk: RiskLevel.Red or RiskLevel.Yellow }).ToList();

        var sb = new System.Text.StringBuilder();
        // All styling is inline, so the page needs no external files and can be printed straight
        // from a browser.
        sb.Append("<!DOCTYPE html><html lang=\"ru\"><head><meta charset=\"utf-8\">\n" +
                  "<title>CyveRel — отчёт безопасности</title>\n<style>\n" +
                  "  body{font:14px/1.55 -apple-system,Segoe UI,Roboto,Arial,sans-serif;color:#1b2430;margin:0;background:#f6f8fa}\n" +
                  "  .wrap{max-width:960px;margin:0 auto;padding:28px}\n" +
                  "  h1{font-size:22px;margin:0 0 4px} h2{font-size:17px;margin:28px 0 10px;border-bottom:1px solid #dde3ea;padding-bottom:6px}\n" +
                  "  .meta{color:#5b6b7b;font-size:13px}\n" +
                  "  .cards{display:flex;gap:12px;margin:18px 0}\n" +
                  "  .c{flex:1;background:#fff;border:1px solid #e3e8ee;border-radius:10px;padding:14px;text-align:center}\n" +
                  "  .c .n{font-size:24px;font-weight:800} .c.red .n{color:#d8442a} .c.yellow .n{color:#c98a00} .c .l{color:#5b6b7b;font-size:12px}\n" +
                  "  table{width:100%;border-collapse:collapse;background:#fff;border:1px solid #e3e8ee;border-radius:10px;overflow:hidden}\n" +
                  "  th,td{text-align:left;padding:9px 11px;border-bottom:1px solid #eef2f6;vertical-align:top;font-size:13px}\n" +
                  "  th{background:#f0f3f7;font-weight:700} tr:last-child td{border-bottom:0}\n" +
                  "  .badge{display:inline-block;border-radius:6px;padding:1px 8px;font-size:12px;font-weight:700;color:#fff}\n" +
                  "  .b-red{background:#d8442a} .b-yellow{background:#c98a00} .b-green{background:#3a9c6e}\n" +
                  "  .path{font:12px ui-monospace,Consolas,monospace;color:#42526b;word-break:break-all}\n" +
                  "  .expl{color:#33414f;font-size:12.5px;margin-top:3px}\n" +
                  "  .muted{color:#7a8a99} .small{font-size:12px}\n" +
                  "  @media print{body{background:#fff} .c,table{border-color:#ccc}}\n" +
                  "</style></head><body><div class=\"wrap\">");

        sb.Append("<h1>CyveRel — отчёт безопасности</h1>");
        sb.Append($"<div class=\"meta\">Сформирован: {H(meta.GeneratedAt)} · Компьютер: {H(meta.Machine)} · {H(meta.Os)} · CyveRel {H(meta.AppVersion)}</div>");
        // The cards show the summary's own counters, while the attention heading below counts the
        // filtered list.
        sb.Append("<div class=\"cards\">" +
                  $"<div class=\"c\"><div class=\"n\">{s.ArtifactCount}</div><div class=\"l\">проверено</div></div>" +
                  $"<div class=\"c red\"><div class=\"n\">{s.RedCount}</div><div class=\"l\">опасных</div></div>" +
                  $"<div class=\"c yellow\"><div class=\"n\">{s.YellowCount}</div><div class=\"l\">требуют внимания</div></div>" +
                  $"<div class=\"c\"><div class=\"n\">{s.ChangeCount}</div><div class=\"l\">изменений</div></div>" +
                  "</div>");

        sb.Append($"<h2>Требуют внимания ({suspicious.Count})</h2>");
        if (suspicious.Count == 0)
        {
            sb.Append("<p class=\"muted\">Подозрительных и опасных элементов не обнаружено.</p>");
        }
        else
        {
            sb.Append("<table><tr><th>Риск</th><th>Категория</th><th>Объект</th><th>Издатель / подпись</th></tr>");
            foreach (var (a, f) in suspicious)
                sb.Append(Row(a, f!));
            sb.Append("</table>");
        }

        sb.Append("<h2>Полная инвентаризация</h2>");
        // GroupBy keeps the ranked order inside each group, and categories are then sorted by name
        // with the default string comparer.
        foreach (var grp in ranked.GroupBy(x => x.a.Category).OrderBy(g => g.Key))
        {
            // The count in the heading is the full group size, but only 200 rows are emitted. A
            // category with 250 artifacts shows 250 in the heading and lists its 200
            // highest-scored items.
            sb.Append($"<h3 class=\"small\">{H(grp.Key)} ({grp.Count()})</h3>");
            sb.Append("<table><tr><th>Риск</th><th>Объект</th><th>Путь</th><th>Издатель</th></tr>");
            foreach (var (a, f) in grp.Take(200))
            {
                // Artifacts without a finding get the green badge, the same result as in the JSON
                // risk field.
                var risk = f?.Risk ?? RiskLevel.Green;
                sb.Append($"<tr><td>{Badge(risk)}</td><td>{H(a.Name)}</td>" +
                          $"<td class=\"path\">{H(a.TargetPath ?? a.CommandLine ?? "")}</td>" +
                          $"<td class=\"small\">{H(a.Publisher ?? "—")} · {H(a.SignatureStatus)}</td></tr>");
            }
            sb.Append("</table>");
        }

        sb.Append("<p class=\"meta small\" style=\"margin-top:24px\">CyveRel · монитор безопасности Windows · надстройка над Windows Defender. " +
                  "Отчёт можно сохранить в PDF (Ctrl+P → «Сохранить как PDF»).</p>");
        sb.Append("</div></body></html>");
        return sb.ToString();
    }

    private static string Row(Artifact a, Finding f)
    {
        // Reason codes are joined with a comma and a space, so ["A","B"] becomes "A, B", and an
        // empty list produces no reasons block.
        var reasons = f.ReasonCodes.Count > 0 ? string.Join(", ", f.ReasonCodes) : "";
        var line = $"<tr><td>{Badge(f.Risk)}</td><td class=\"small\">{H(a.Category)}</td>" +
                   $"<td><b>{H(a.Name)}</b><div class=\"path\">{H(a.TargetPath ?? a.CommandLine ?? "")}</div>";
        var expl = string.IsNullOrEmpty(f.Explanation) ? "" : "<div class=\"expl\">" + H(f.Explanation) + "</div>";
        var reas = reasons.Length > 0 ? "<div class=\"muted small\">" + H(reasons) + "</div>" : "";
        // The cells follow the column order of the attention table header: risk, category, object,
        // and publisher with signature.
        return line + expl + reas + $"</td><td class=\"small\">{H(a.Publisher ?? "—")}<br><span class=\"muted\">{H(a.SignatureStatus)}</span></td></tr>";
    }

    /// <summary>
    /// Any value other than Yellow or Red, Green included, falls through to the "ок" badge.
    /// </summary>
    private static string Badge(RiskLevel r) => r switch
    {
        RiskLevel.Yellow => "<span class=\"badge b-yellow\">внимание</span>",
        RiskLevel.Red => "<span class=\"badge b-red\">опасно</span>",
        _ => "<span class=\"badge b-green\">ок</span>"
    };

    /// <summary>
    /// A null is replaced by an empty string before encoding, so missing fields render as blank
    /// cells.
    /// </summary>
    private static string H(string s) => WebUtility.HtmlEncode(s ?? "");
}
