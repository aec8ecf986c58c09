/*
 * Checks the fixed rules that scans rest on by calling RiskEngine, DiffEngine, PathResolver,
 * TemplateExplainer and SignatureStore directly. Item builds one hand-made artifact whose defaults
 * raise no reason code in the scoring cases, so each case changes only the fields it tests. Score
 * runs the engine on a one-item list and expects exactly one finding back.
 */
using System.Reflection;
using CyveRel.Core;
using CyveRel.Data;

namespace CyveRel.Tests;

/// <summary>The fixed rules the jobs rest on: scoring, diffing, paths, explanations, the catalog.</summary>
public class RulesTests
{
    /// <summary>
    /// StableId defaults to "x", so two calls without an id describe the same artifact to the diff
    /// engine.
    /// </summary>
    private static Artifact Item(string category = "Run", string? target = @"C:\app\a.exe", bool signed = true,
        string? publisher = "Vendor", string verdict = "unknown", string prevalence = "unknown",
        bool enabled = true, string? sha = null, string id = "x") => new()
    {
        StableId = id, Category = category, Name = "a", Location = "loc", TargetPath = target, Signed = signed,
        Publisher = publisher, FileExists = true, Verdict = verdict, Prevalence = prevalence, Enabled = enabled, Sha256 = sha,
    };

    private static Finding Score(Artifact a) => new RiskEngine().Evaluate([a]).Single();

    [Fact]
    public void RiskEngineThresholdsClampingAndOsSourcedCategories()
    {
        // An unsigned file in a Temp folder reaches red with score 5, and the codes must come out
        // in this order, UNSIGNED first.
        var red = Score(Item(target: @"C:\Users\u\AppData\Local\Temp\a.exe", signed: false));
        Assert.Equal((RiskLevel.Red, 5), (red.Risk, red.Score));
        Assert.Equal(["UNSIGNED", "TEMP_PATH"], red.ReasonCodes);

        // Unsigned alone scores 2 and reaches 4 with first_seen; both scores are yellow, while a
        // missing file alone scores 1 and stays green.
        var yellowTop = Score(Item(signed: false, prevalence: "first_seen"));
        Assert.Equal((RiskLevel.Yellow, 4), (yellowTop.Risk, yellowTop.Score));
        var yellowBottom = Score(Item(signed: false));
        Assert.Equal((RiskLevel.Yellow, 2), (yellowBottom.Risk, yellowBottom.Score));
        var green = Score(Item() with { FileExists = false });
        Assert.Equal((RiskLevel.Green, 1), (green.Risk, green.Score));

        // known_good outweighs first_seen's 2 and the score stays at 0, yet both codes are still
        // listed.
        var clamped = Score(Item(verdict: "known_good", prevalence: "first_seen"));
        Assert.Equal(0, clamped.Score);
        Assert.Equal(["KNOWN_GOOD", "FIRST_SEEN"], clamped.ReasonCodes);

        // For browser extensions, an unsigned file or an absent publisher raises neither code.
        var extension = Score(Item(category: "BrowserExtension", signed: false, publisher: null));
        Assert.DoesNotContain("UNSIGNED", extension.ReasonCodes);
        Assert.DoesNotContain("NO_PUBLISHER", extension.ReasonCodes);

        // A known_bad verdict with a family yields KNOWN_SPYWARE alone, even though the default
        // artifact is signed.
        Assert.Equal(["KNOWN_SPYWARE"], Score(Item(verdict: "known_bad") with { Family = "FinSpy" }).ReasonCodes);
    }

    [Fact]
    public void DiffEngineSkipsVolatileReportsReenabledAndPrefersTargetOverHash()
    {
        var diff = new DiffEngine();
        // DnsCache and Connection artifacts are volatile, so their appearance between snapshots is
        // no change at all.
        Assert.Empty(diff.Compare([], [Item(category: "DnsCache"), Item(category: "Connection", id: "y")]));

        // Going from disabled to enabled reports Reenabled, while going the other way reports
        // nothing.
        var reenabled = diff.Compare([Item(enabled: false)], [Item()]);
        Assert.Equal(ChangeType.Reenabled, Assert.Single(reenabled).Type);
        Assert.Empty(diff.Compare([Item()], [Item(enabled: false)]));

        // When both the target and the hash change, one Modified change is reported, and it names
        // the target.
        var modified = Assert.Single(diff.Compare([Item(sha: "aa")], [Item(target: @"C:\other\b.exe", sha: "bb")]));
        Assert.Equal((ChangeType.Modified, "target", @"C:\other\b.exe"), (modified.Type, modified.Field, modified.NewValue));
        // A target that differs only in letter case counts as unchanged, so the hash is the field
        // reported.
        Assert.Equal("sha256", Assert.Single(diff.Compare([Item(sha: "aa")], [Item(target: @"c:\APP\a.exe", sha: "BB")])).Field);
    }

    [Fact]
    public void PathResolverFindsTheProgramInCommandLines()
    {
        // Covers a quoted path, an unquoted path with spaces that ends at ".exe", a trailing
        // comma, and a bare program whose argument holds a comma.
        Assert.Equal(@"C:\Program Files\A\a.exe", PathResolver.ExtractExecutable("\"C:\\Program Files\\A\\a.exe\" /x"));
        Assert.Equal(@"C:\Program Files\A\a.exe", PathResolver.ExtractExecutable(@"C:\Program Files\A\a.exe /x --y"));
        Assert.Equal(@"C:\Windows\system32\userinit.exe", PathResolver.ExtractExecutable(@"C:\Windows\system32\userinit.exe,"));
        Assert.Equal("rundll32.exe", PathResolver.ExtractExecutable("rundll32.exe shell32.dll,Control_RunDLL"));
        // Sets a process-wide variable so that expansion can be checked; the extension's letter
        // case is kept.
        Environment.SetEnvironmentVariable("CYVEREL_TEST_ROOT", @"D:\Tools");
        Assert.Equal(@"D:\Tools\t.EXE", PathResolver.ExtractExecutable(@"%CYVEREL_TEST_ROOT%\t.EXE -q"));
        // Leading blanks are skipped, and a first word without an extension is returned as it
        // stands.
        Assert.Equal("wscript", PathResolver.ExtractExecutable("  wscript //B run.vbs"));
        Assert.Null(PathResolver.ExtractExecutable("   "));
        // Normalize expands variables, trims blanks and drops quotes, so both spellings give the
        // same result.
        Assert.Equal(PathResolver.Normalize(@"%CYVEREL_TEST_ROOT%\t.exe"), PathResolver.Normalize(@" ""D:\Tools\t.exe"" "));
    }

    [Fact]
    public void ExplainerHasASentenceForEveryReasonCode()
    {
        // Reads every public constant of ReasonCode by reflection, so a new code is covered
        // without editing this test.
        var codes = typeof(ReasonCode).GetFields(BindingFlags.Public | BindingFlags.Static)
            .Select(f => (string)f.GetRawConstantValue()!).ToList();
        var artifact = Item(publisher: "Contoso Ltd") with { Family = "FinSpy" };
        var explainer = new TemplateExplainer();
        string Explain(params string[] c) =>
            explainer.Explain(artifact, new Finding { StableId = "x", Risk = RiskLevel.Red, ReasonCodes = c });

        // No sentence shows its raw code, and no two codes share a sentence.
        Assert.All(codes, c => Assert.DoesNotContain(c, Explain(c)));
        Assert.Equal(codes.Count, codes.Select(c => Explain(c)).Distinct().Count());
        Assert.Contains("Contoso Ltd", Explain(ReasonCode.KnownGood));
        Assert.Contains("FinSpy", Explain(ReasonCode.KnownSpyware));
        // With several codes, the text begins with the first code's sentence; with none, it is
        // still not blank.
        Assert.StartsWith(Explain(ReasonCode.Unsigned), Explain(ReasonCode.Unsigned, ReasonCode.TempPath));
        Assert.False(string.IsNullOrWhiteSpace(Explain()));
    }

    [Fact]
    public async Task SignatureStoreLooksUpWithoutCaseAndExportsOnlyWhatIsNewer()
    {
        var store = new SignatureStore(Temp.Db());
        await store.InitializeAsync(CancellationToken.None);
        // Stored upper-case and found by a lower-case query, but only under the same indicator
        // type.
        await store.UpsertAsync([new Signature("ABCDEF01", "sha256", "Remcos", "x", "")], "threatfox", CancellationToken.None);

        var hit = await store.LookupAsync("abcdef01", "sha256", CancellationToken.None);
        Assert.Equal(("Remcos", "threatfox"), (hit?.Family, hit?.Source));
        Assert.Null(await store.LookupAsync("abcdef01", "md5", CancellationToken.None));

        // A null start exports everything; the delay makes the next row's AddedAt later than this
        // one's.
        var first = Assert.Single(await store.ExportAsync(null!, 10, CancellationToken.None));
        await Task.Delay(20);
        await store.UpsertAsync([new Signature("bad.example", "domain", null, "x", "")], "hosts", CancellationToken.None);
        var newer = Assert.Single(await store.ExportAsync(first.AddedAt, 10, CancellationToken.None));
        Assert.Equal("bad.example", newer.Indicator);
        Assert.Equal(2, await store.CountAsync(CancellationToken.None));

        // A batch larger than a page is still exported whole, one page after the other.
        await store.UpsertAsync([new Signature("c.example", "domain", null, "x", ""),
            new Signature("d.example", "domain", null, "x", "")], "hosts", CancellationToken.None);
        // With a page size of 1, paging from each page's AddedAt returns c.example and then
        // d.example.
        var page = Assert.Single(await store.ExportAsync(newer.AddedAt, 1, CancellationToken.None));
        Assert.Equal("d.example", Assert.Single(await store.ExportAsync(page.AddedAt, 1, CancellationToken.None)).Indicator);
    }
}
