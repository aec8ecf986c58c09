/*
 * Builds one scan summary with red, yellow, green and finding-less artifacts and checks the HTML
 * and JSON exporters on that same input.
 */
using System.Text.Json;
using CyveRel.Core;

namespace CyveRel.Tests;

/// <summary>Job 2: the HTML and JSON reports of one scan.</summary>
public class ReportTests
{
    private static Artifact Item(string id, string name) =>
        new() { StableId = id, Category = "Run", Name = name, Location = @"HKCU\Run", TargetPath = @"C:\x\" + name };

    [Fact]
    public void HtmlListsRedAndYellowAsNeedingAttentionAndJsonRanksEveryArtifact()
    {
        // "n" gets no finding, and the JSON is expected to rate it green, like "g".
        var artifacts = new[] { Item("g", "calm.exe"), Item("r", "<evil>.exe"), Item("y", "odd.exe"), Item("n", "none.exe") };
        var findings = new[]
        {
            new Finding { StableId = "g", Risk = RiskLevel.Green, ReasonCodes = [], Score = 0 },
            new Finding { StableId = "r", Risk = RiskLevel.Red, ReasonCodes = ["KNOWN_BAD"], Score = 10, Explanation = "Опасный файл." },
            new Finding { StableId = "y", Risk = RiskLevel.Yellow, ReasonCodes = ["UNSIGNED"], Score = 2 },
        };
        var summary = new ScanSummary(1, 4, 1, 1, 0, artifacts, findings, []);
        var meta = new ReportMeta("2026-12-13 10:00", "PC", "Windows 11", "0.1.0");
        var exporter = new ReportExporter();

        var html = exporter.BuildHtml(summary, meta);
        // Only the red and yellow items count as needing attention, hence 2 of the 4 artifacts.
        Assert.Contains("Требуют внимания (2)", html);
        // The angle brackets in the name must be HTML-escaped; the raw form must not appear
        // anywhere in the page.
        Assert.Contains("&lt;evil&gt;.exe", html);
        Assert.DoesNotContain("<evil>", html);
        Assert.Contains("b-red\">опасно", html);
        Assert.Contains("b-yellow\">внимание", html);
        Assert.Contains("Опасный файл.", html);

        using var json = JsonDocument.Parse(exporter.BuildJson(summary, meta));
        var items = json.RootElement.GetProperty("Artifacts").EnumerateArray().ToList();
        // Artifacts are expected to be ranked by risk, red then yellow then green, with the two
        // green ones kept in input order.
        Assert.Equal(["<evil>.exe", "odd.exe", "calm.exe", "none.exe"], items.Select(i => i.GetProperty("Name").GetString()));
        Assert.Equal(["red", "yellow", "green", "green"], items.Select(i => i.GetProperty("Risk").GetString()));
        Assert.Equal(1, json.RootElement.GetProperty("Summary").GetProperty("RedCount").GetInt32());
    }
}
