using CyveRel.Core;

namespace CyveRel.Core;

/// <summary>The deterministic verdict: score + reason. No ML, no allowlist gate, no network.</summary>
public sealed class RiskEngine
{
    public IReadOnlyList<Finding> Evaluate(IReadOnlyList<Artifact> artifacts)
    {
        var findings = new List<Finding>(artifacts.Count);
        foreach (var a in artifacts)
        {
            var (score, codes) = Score(a);
            // Thresholds map the clamped score: 5 or more is Red, 2 to 4 Yellow, 0 or 1 Green; a
            // TEMP_PATH plus UNSIGNED item scores 5 and is Red.
            RiskLevel risk = score >= 5 ? RiskLevel.Red : score >= 2 ? RiskLevel.Yellow : RiskLevel.Green;
            findings.Add(new Finding { StableId = a.StableId, Risk = risk, ReasonCodes = codes, Score = score });
        }
        return findings;
    }

    /// <summary>
    /// Codes are added in rule order, one per rule that fires.
    /// </summary>
    private static (int Score, List<string> Codes) Score(Artifact a)
    {
        int s = 0;
        var codes = new List<string>();
        static void Add(int n, string code, ref int sc, List<string> cs) { sc += n; cs.Add(code); }

        bool isSecurityState = a.Category == "SecurityState";
        // OS-sourced categories skip the signing penalties, since they have no signed binary to
        // check.
        bool isOsSource = isSecurityState || a.Category is "BrowserExtension" or "DnsCache" or "Connection";

        switch (a.Verdict)
        {
            case "ms_catalog":
            case "known_good":
                Add(-10, "KNOWN_GOOD", ref s, codes);
                break;
            case "known_bad":
                Add(10, a.Family is not null ? "KNOWN_SPYWARE" : "KNOWN_BAD", ref s, codes);
                break;
            case "tracker":
                Add(2, "TRACKER_DOMAIN", ref s, codes);
                break;
        }
        if (!a.Signed && !isOsSource) Add(2, "UNSIGNED", ref s, codes);
        if (!a.Signed && string.IsNullOrEmpty(a.Publisher) && !isOsSource) Add(1, "NO_PUBLISHER", ref s, codes);
        if (a.Category == "BrowserExtension" && a.SignatureStatus == "broad") Add(1, "BROWSER_BROAD_PERMS", ref s, codes);

        var path = (a.TargetPath ?? "").ToLowerInvariant();
        // Path is lowercased first so the temp folder check ignores case; a null path matches
        // nothing.
        if (path.Contains(@"\temp\") || path.Contains(@"\appdata\local\temp")) Add(3, "TEMP_PATH", ref s, codes);
        if (a.TargetPath is not null && !a.FileExists) Add(1, "FILE_MISSING", ref s, codes);
        if (a.Prevalence == "first_seen") Add(2, "FIRST_SEEN", ref s, codes);

        if (a.Category == "Winlogon" && a.SignatureStatus == "altered") Add(5, "WINLOGON_SHELL_ALTERED", ref s, codes);
        if (a.Category == "ImageHijack") Add(5, "IFEO_DEBUGGER", ref s, codes);
        if (a.Category == "WmiSubscription") Add(4, "WMI_SUBSCRIPTION", ref s, codes);
        if (isSecurityState && a.SignatureStatus == "alert") Add(3, "SECURITY_STATE_ALERT", ref s, codes);

        // Clamping at zero keeps known-good items from going negative, so a KNOWN_GOOD entry that
        // is also FIRST_SEEN (-10 + 2) still scores 0 with both codes kept.
        if (s < 0) s = 0;
        return (s, codes);
    }
}
