/*
 * Turns each artifact into a finding by summing fixed weights for its verdict, signature, path,
 * prevalence and category, and records a reason code for every weight added. Evaluate calls Score
 * once per artifact, in input order, then maps the total to a risk level.
 */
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
            // Thresholds: 5 or more is Red, 2 to 4 is Yellow, and below 2 is Green. For example,
            // an unsigned file with no publisher in a temp folder scores 2+1+3=6, which is Red.
            RiskLevel risk = score >= 5 ? RiskLevel.Red : score >= 2 ? RiskLevel.Yellow : RiskLevel.Green;
            findings.Add(new Finding { StableId = a.StableId, Risk = risk, ReasonCodes = codes, Score = score });
        }
        return findings;
    }

    private static (int Score, List<string> Codes) Score(Artifact a)
    {
        int s = 0;
        var codes = new List<string>();
        static void Add(int n, string code, ref int sc, List<string> cs) { sc += n; cs.Add(code); }

        bool isSecurityState = a.Category == "SecurityState";
        // These OS-sourced categories skip the unsigned and no-publisher checks below.
        bool isOsSource = isSecurityState || a.Category is "BrowserExtension" or "DnsCache" or "Connection";

        switch (a.Verdict)
        {
            case "ms_catalog":
            case "known_good":
                Add(-10, ReasonCode.KnownGood, ref s, codes);
                break;
            case "known_bad":
                Add(10, a.Family is not null ? ReasonCode.KnownSpyware : ReasonCode.KnownBad, ref s, codes);
                break;
            case "tracker":
                Add(2, ReasonCode.TrackerDomain, ref s, codes);
                break;
        }
        if (!a.Signed && !isOsSource) Add(2, ReasonCode.Unsigned, ref s, codes);
        if (!a.Signed && string.IsNullOrEmpty(a.Publisher) && !isOsSource) Add(1, ReasonCode.NoPublisher, ref s, codes);
        if (a.Category == "BrowserExtension" && a.SignatureStatus == "broad") Add(1, ReasonCode.BrowserBroadPerms, ref s, codes);

        // A null path becomes empty, so the lowercase substring checks simply fail.
        var path = (a.TargetPath ?? "").ToLowerInvariant();
        if (path.Contains(@"\temp\") || path.Contains(@"\appdata\local\temp")) Add(3, ReasonCode.TempPath, ref s, codes);
        if (a.TargetPath is not null && !a.FileExists) Add(1, ReasonCode.FileMissing, ref s, codes);
        if (a.Prevalence == "first_seen") Add(2, ReasonCode.FirstSeen, ref s, codes);

        if (a.Category == "Winlogon" && a.SignatureStatus == "altered") Add(5, ReasonCode.WinlogonAltered, ref s, codes);
        if (a.Category == "ImageHijack") Add(5, ReasonCode.IfeoDebugger, ref s, codes);
        if (a.Category == "WmiSubscription") Add(4, ReasonCode.WmiSubscription, ref s, codes);
        if (isSecurityState && a.SignatureStatus == "alert") Add(3, ReasonCode.SecurityStateAlert, ref s, codes);

        // The clamp keeps known-good totals at zero or above. For example, -10 plus a temp path's
        // 3 gives -7, which is reported as 0 and Green, while both reason codes remain.
        if (s < 0) s = 0;
        return (s, codes);
    }
}
