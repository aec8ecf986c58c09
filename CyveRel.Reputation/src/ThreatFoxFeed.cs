using Microsoft.Extensions.Logging;
using CyveRel.Core;

namespace CyveRel.Reputation;

/// <summary>
/// abuse.ch ThreatFox: домены, IP и хэши из CSV-выгрузки
/// (first_seen_utc, ioc_id, ioc_value, ioc_type, threat_type, fk_malware, malware_alias, malware_printable, …).
/// </summary>
public sealed class ThreatFoxFeed(HttpClient http, FeedOptions options, ILogger<ThreatFoxFeed> log) : IThreatFeed
{
    public string Name => "threatfox";

    /// <summary>
    /// Only the domain, ip:port and hash types are kept; an ip:port loses its port.
    /// </summary>
    public async IAsyncEnumerable<Signature> FetchAsync([System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        var url = options.FullDumps ? options.ThreatFoxFullUrl : options.ThreatFoxUrl;
        var seen = DateTime.UtcNow.ToString("o");
        int n = 0;
        await foreach (var f in FeedDownload.RowsAsync(http, url, options.AbuseChAuthKey, log, ct))
        {
            if (f.Length < 8) continue;
            var value = f[2];
            var type = f[3] switch
            {
                "domain" => "domain",
                "ip:port" => "ip",
                "sha256_hash" => "sha256",
                "md5_hash" => "md5",
                "sha1_hash" => "sha1",
                _ => null,
            };
            if (type is null || value.Length == 0) continue;
            var colon = value.LastIndexOf(':');
            if (type == "ip" && colon > 0) value = value[..colon];
            n++;
            yield return new Signature(value, type, string.IsNullOrEmpty(f[7]) ? null : f[7], Name, seen);
        }
        log.LogInformation("ThreatFox: {N} индикаторов", n);
    }
}
