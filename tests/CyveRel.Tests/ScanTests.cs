/*
 * Runs a whole scan twice over a temporary Chrome profile and checks that the second run reports
 * what changed since the first. Snapshots and signatures share one SQLite file, so the snapshot
 * saved by the first run is what the second run compares against. Reputation goes through the
 * signature store first, then through local and VirusTotal clients built with default options.
 */
using Microsoft.Extensions.Logging.Abstractions;
using CyveRel.Core;
using CyveRel.Data;
using CyveRel.Reputation;
using CyveRel.Windows.Collectors;

namespace CyveRel.Tests;

/// <summary>Job 1: a scan as App joins it, over the collectors that run on Linux.</summary>
[Collection("LocalApplicationData")]
public class ScanTests
{
    /// <summary>
    /// Writes a manifest.json holding only a name and permissions under
    /// Default/Extensions/&lt;id&gt;/1.0.0, the folder layout the browser collector walks.
    /// </summary>
    private static void AddExtension(string userData, string id, string name, params string[] permissions)
    {
        var dir = Path.Combine(userData, "Default", "Extensions", id, "1.0.0");
        Directory.CreateDirectory(dir);
        var perms = string.Join(",", permissions.Select(p => $"\"{p}\""));
        File.WriteAllText(Path.Combine(dir, "manifest.json"), $"{{\"name\":\"{name}\",\"permissions\":[{perms}]}}");
    }

    [Fact]
    public async Task ScanScoresExplainsStoresAndReportsChangesSinceThePreviousScan()
    {
        var appData = Temp.Dir();
        // LocalApplicationData follows XDG_DATA_HOME here, so the profile lands in the temporary
        // folder. Because this setting applies to the whole process, the class runs in the
        // LocalApplicationData collection.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", appData);
        var userData = Path.Combine(appData, "Google", "Chrome", "User Data");
        AddExtension(userData, "aaaa", "Wide Reader", "<all_urls>", "tabs");
        AddExtension(userData, "bbbb", "Plain Notes", "storage");

        var conn = Temp.Db();
        var signatures = new SignatureStore(conn);
        var vtOptions = new VtOptions();
        var reputation = new SignatureReputationClient(signatures,
            new LocalReputationClient(NullLogger<LocalReputationClient>.Instance),
            new VirusTotalClient(new HttpClient(), vtOptions, NullLogger<VirusTotalClient>.Instance),
            vtOptions, NullLogger<SignatureReputationClient>.Instance);
        var scanner = new Scanner(
            [new RunKeysCollector(), new BrowserExtensionsCollector()],
            new SnapshotStore(conn), reputation, new RiskEngine(), new DiffEngine(), new TemplateExplainer(),
            NullLogger<Scanner>.Instance);

        // The registry collector throws here and is skipped; the browser one still yields.
        var first = await scanner.RunAsync("test", CancellationToken.None);

        // Two extensions give two artifacts, and with no earlier snapshot there are no changes.
        Assert.Equal(2, first.ArtifactCount);
        Assert.Empty(first.Changes);
        var wide = first.Artifacts.Single(a => a.Name == "Wide Reader");
        var wideFinding = first.Findings.Single(f => f.StableId == wide.StableId);
        // <all_urls> plus tabs scores 1, from the broad-permissions code alone, and the
        // explanation is in Russian.
        Assert.Equal(1, wideFinding.Score);
        Assert.Equal([ReasonCode.BrowserBroadPerms], wideFinding.ReasonCodes);
        Assert.Contains("широкие права", wideFinding.Explanation);
        Assert.All(first.Findings, f => Assert.False(string.IsNullOrEmpty(f.Explanation)));

        // Removing one extension and adding another should give exactly one Removed change and one
        // Added change.
        Directory.Delete(Path.Combine(userData, "Default", "Extensions", "bbbb"), recursive: true);
        AddExtension(userData, "cccc", "New Helper", "cookies");
        var second = await scanner.RunAsync("test", CancellationToken.None);

        Assert.Equal(2, second.ChangeCount);
        Assert.Contains(second.Changes, c => c.Type == ChangeType.Added && c.Name == "New Helper");
        Assert.Contains(second.Changes, c => c.Type == ChangeType.Removed && c.Name == "Plain Notes");
    }
}
