using Microsoft.Extensions.Logging;
using CyveRel.Core;

namespace CyveRel.Reputation;

/// <summary>
/// Вердикт по справочнику подписей: сначала локальная проверка,
/// дальше сведения из <see cref="ISignatureStore"/> по SHA-256 / домену / IP.
/// Совпадение по SHA-256 всегда означает «known_bad»; домен и IP — «known_bad» только
/// из лент вредоносных подписей, иначе «tracker».
/// </summary>
public sealed class SignatureReputationClient(
    ISignatureStore signatures,
    LocalReputationClient local,
    IVirusTotalClient virusTotal,
    VtOptions vtOptions,
    ILogger<SignatureReputationClient> log) : IReputationClient
{
    /// <summary>Источники подписей, чьи совпадения по домену / IP считаются вредоносными</summary>
    private static readonly string[] MalwareFeeds = ["threatfox", "malwarebazaar"];

    public async Task EnrichAsync(IReadOnlyList<Artifact> artifacts, CancellationToken ct)
    {
        // Local checks run first; signature matches below overwrite their verdict, source and
        // prevalence.
        await local.EnrichAsync(artifacts, ct);
        await signatures.InitializeAsync(ct);

        var hits = 0;
        foreach (var a in artifacts)
        {
            ct.ThrowIfCancellationRequested();
            if (await Match(a, ct) is not { } match) continue;
            var (sig, isBadFeed) = match;
            a.MatchSource = "signatures";
            a.Prevalence = "rare";
            if (isBadFeed)
            {
                a.Verdict = "known_bad";
                a.Family = sig.Family;
            }
            else
                a.Verdict = "tracker";
            hits++;
        }

        if (hits > 0)
            log.LogWarning("Справочник шпионов: совпадений {N}", hits);

        // VirusTotal — только для неизвестных неподписанных файлов, в пределах бюджета на скан
        if (virusTotal.Enabled)
        {
            var budget = vtOptions.MaxQueriesPerScan;
            foreach (var a in artifacts)
            {
                if (budget <= 0) break;
                // Only artifacts still unknown after both passes are queried, so signature hits
                // never spend budget.
                if (a.Verdict != "unknown" || a.Signed || string.IsNullOrEmpty(a.Sha256)) continue;
                // Budget is spent before the call, so a failed or null lookup still counts; a
                // budget of zero or less skips all.
                budget--;
                var r = await virusTotal.CheckAsync(a.Sha256, ct);
                // два и более движка — считаем известным вредоносом
                if (r is not null && r.Malicious >= 2)
                {
                    a.Verdict = "known_bad";
                    a.Family = r.Family;
                    a.MatchSource = "virustotal";
                    a.Prevalence = "rare";
                    // This increment comes after the warning was logged, so the logged count
                    // covers signature matches only.
                    hits++;
                }
            }
        }
    }

    /// <summary>SHA-256 → всегда вредонос; домен / IP → вредонос или трекер в зависимости от ленты</summary>
    private async Task<(Signature Sig, bool IsBadFeed)?> Match(Artifact a, CancellationToken ct)
    {
        // A hash hit wins over domain or IP, and its source is not checked: every hash match
        // counts as malicious.
        if (!string.IsNullOrEmpty(a.Sha256)
            && await signatures.LookupAsync(a.Sha256, "sha256", ct) is { } h)
            return (h, true);

        (string? Value, string? Kind) target = a.Category switch
        {
            "DnsCache" => (a.TargetPath, "domain"),
            "Connection" => (a.TargetPath, "ip"),
            _ => (null, null),
        };

        if (target.Value is not null
            && await signatures.LookupAsync(target.Value, target.Kind!, ct) is { } s)
            return (s, MalwareFeeds.Contains(s.Source, StringComparer.OrdinalIgnoreCase));

        return null;
    }
}
