/*
 * Turns a hosts-format blocklist into domain signatures. The list is fetched as one string, and
 * any fetch error is logged and yields nothing. The second field of each data line becomes a
 * lowercase domain signature, all stamped with one UTC time.
 */
using Microsoft.Extensions.Logging;
using CyveRel.Core;

namespace CyveRel.Reputation;

/// <summary>«Плохие» домены из hosts-блоклиста: строки вида `0.0.0.0 домен`.</summary>
public sealed class HostsListFeed : IThreatFeed
{
    private readonly HttpClient _http;
    private readonly FeedOptions _opt;
    private readonly ILogger<HostsListFeed> _log;

    public HostsListFeed(HttpClient http, FeedOptions options, ILogger<HostsListFeed> log)
    {
        _http = http; _opt = options; _log = log;
    }

    public string Name => "hosts";

    public async IAsyncEnumerable<Signature> FetchAsync([System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        string? hosts = null;
        try { hosts = await _http.GetStringAsync(_opt.HostsUrl, ct); }
        catch (Exception ex) { _log.LogWarning(ex, "hosts-фид недоступен"); }
        if (hosts is null) yield break;

        // The round-trip timestamp is taken once, so every signature from one fetch shares it.
        var seen = DateTime.UtcNow.ToString("o");
        int n = 0;
        foreach (var raw in hosts.Split('\n'))
        {
            var t = raw.Trim();
            if (t.Length == 0 || t[0] == '#') continue;
            var f = t.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // Single-field lines, such as a bare domain, are dropped, and extra aliases after the
            // second field are ignored.
            if (f.Length < 2) continue;
            var host = f[1].ToLowerInvariant();
            if (host is "localhost" or "localhost.localdomain" or "local" or "broadcasthost") continue;
            n++;
            yield return new Signature(host, "domain", null, Name, seen);
        }
        // Logged only when the consumer enumerates to the end.
        _log.LogInformation("hosts-фид: {N} доменов", n);
    }
}
