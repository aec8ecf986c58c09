/*
 * Sets each artifact's Verdict and Prevalence in place from its category, signature flag and
 * publisher alone, with no network call. The returned task is already completed, so callers can
 * await it the same way as a remote enrichment.
 */
using Microsoft.Extensions.Logging;
using CyveRel.Core;

namespace CyveRel.Reputation;

/// <summary>
/// Оффлайн-эвристика: вердикты без API. Код, подписанный известным издателем, —
/// известно-хороший; неподписанный — unknown.
/// </summary>
public sealed class LocalReputationClient : IReputationClient
{
    /// <summary>
    /// Entries are matched as case-insensitive substrings of the publisher, not as exact names.
    /// </summary>
    private static readonly string[] TrustedPublishers =
    {
        "Microsoft", "Microsoft Windows", "Microsoft Corporation",
        "Google LLC", "Mozilla Corporation", "NVIDIA Corporation",
        "Intel", "Advanced Micro Devices", "Valve", "Yandex", "VK"
    };

    private readonly ILogger<LocalReputationClient> _log;
    public LocalReputationClient(ILogger<LocalReputationClient> log) => _log = log;

    public Task EnrichAsync(IReadOnlyList<Artifact> artifacts, CancellationToken ct)
    {
        foreach (var a in artifacts)
        {
        // This category gets known_good and skips the publisher checks; its Prevalence is left
        // unchanged.
        if (a.Category == "SecurityState")
        {
            a.Verdict = "known_good"; // состояние защиты системы — всегда доверенное
            continue;
        }
            if (a.Signed && a.Publisher is not null)
            {
                var ms = a.Publisher.Contains("Microsoft", StringComparison.OrdinalIgnoreCase);
                var known = TrustedPublishers.Any(p =>
                    a.Publisher.Contains(p, StringComparison.OrdinalIgnoreCase));
                // Microsoft wins first: "Microsoft Corporation" gives ms_catalog/very_common,
                // "Google LLC" gives known_good/very_common, and any other signed publisher gives
                // unknown/unknown.
                a.Verdict = ms ? "ms_catalog" : known ? "known_good" : "unknown";
                a.Prevalence = ms || known ? "very_common" : "unknown";
            }
            else
            {
                a.Verdict = "unknown";
                // Unsigned files are marked rare; signed files with no publisher stay unknown.
                a.Prevalence = a.Signed ? "unknown" : "rare";
            }
        }
        _log.LogDebug("Local reputation enriched {N} artifacts (offline)", artifacts.Count);
        return Task.CompletedTask;
    }
}
