/*
 * Reports two kinds of network artifacts in a fixed order: host names parsed from ipconfig
 * /displaydns output, then distinct public remote addresses of established TCP connections.
 * Cancellation is checked between items. Each source catches its own failure and yields nothing,
 * so a failure in one does not stop the other. These artifacts have no file behind them, so the
 * signature and existence fields are filled with fixed placeholder values.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using CyveRel.Core;

namespace CyveRel.Windows.Collectors;

/// <summary>
/// DNS-кэш и активные внешние соединения. Сетевые события могут отсутствовать из‑за
/// недостаточных прав — в этом случае коллектор просто даёт пустой результат.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class NetworkCollector : IArtifactCollector
{
    public string Category => "Network";

    public async IAsyncEnumerable<Artifact> CollectAsync([System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        // Hands control back to the caller before the blocking process launch and parsing run.
        await Task.Yield();

        foreach (var a in DnsCache())
        {
            ct.ThrowIfCancellationRequested();
            yield return a;
        }

        foreach (var a in Connections())
        {
            ct.ThrowIfCancellationRequested();
            yield return a;
        }
    }

    private IEnumerable<Artifact> DnsCache()
    {
        string output;
        try
        {
            var psi = new ProcessStartInfo("ipconfig", "/displaydns") { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
            // Any exception here, including a failure to launch, ends the DNS part with no
            // artifacts.
            using var p = Process.Start(psi)!;
            output = p.StandardOutput.ReadToEnd();
            // Output is read to the end before waiting, so the child cannot block on a full pipe;
            // the wait is capped at 15 seconds.
            p.WaitForExit(15000);
        }
        catch { yield break; }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Lines keep their trailing carriage return after this split; the Trim below removes it.
        foreach (var line in output.Split('\n'))
        {
            var colon = line.IndexOf(':');
            // Only record-name lines count, e.g. "Record Name . . . : Example.com" gives host
            // "example.com".
            if (colon < 0 || !line.Contains("Record Name", StringComparison.OrdinalIgnoreCase)) continue;
            var host = line[(colon + 1)..].Trim().ToLowerInvariant();
            // Names under .local and .arpa are skipped, which drops mDNS names and reverse-lookup
            // entries.
            if (host.Length == 0 || host.EndsWith(".local") || host.EndsWith(".arpa")) continue;
            // The same name appears once per record type, so duplicates are dropped.
            if (!seen.Add(host)) continue;

            yield return new Artifact
            {
                StableId = StableId.Compute("DnsCache", "dns-cache", host, host),
                Category = "DnsCache",
                Name = host,
                Location = "DNS-кэш",
                TargetPath = host,
                Signed = true,
                SignatureStatus = "n/a",
                FileExists = true,
                Scope = "machine",
            };
        }
    }

    private IEnumerable<Artifact> Connections()
    {
        IPEndPoint[] remotes;
        try
        {
            // Several connections to one address collapse into a single artifact that keeps the
            // port of the first connection seen.
            remotes = IPGlobalProperties.GetIPGlobalProperties()
                .GetActiveTcpConnections()
                .Where(c => c.State is TcpState.Established)
                .Select(c => c.RemoteEndPoint)
                .Where(ep => IsPublic(ep.Address))
                .DistinctBy(ep => ep.Address.ToString())
                .ToArray();
        }
        catch { yield break; }

        foreach (var ep in remotes)
        {
            var ip = ep.Address.ToString();
            yield return new Artifact
            {
                StableId = StableId.Compute("Connection", "tcp", ip, ip),
                Category = "Connection",
                Name = $"{ip}:{ep.Port}",
                Location = "TCP-соединение",
                TargetPath = ip,
                Signed = true,
                SignatureStatus = "n/a",
                FileExists = true,
                Scope = "machine",
            };
        }
    }

    private static bool IsPublic(IPAddress a)
    {
        if (IPAddress.IsLoopback(a)) return false;
        if (a.AddressFamily == AddressFamily.InterNetwork)
        {
            var b = a.GetAddressBytes();
            if (b[0] == 10) return false;
            if (b[0] == 172 && b[1] is >= 16 and <= 31) return false;
            if (b[0] == 192 && b[1] == 168) return false;
            if (b[0] == 169 && b[1] == 254) return false;
            if (b[0] == 0 || b[0] >= 224) return false;
            return true;
        }
        // IPv6 counts as public unless link-local, site-local, unique-local (fc00::/7) or
        // multicast; other families are never public.
        return a.AddressFamily == AddressFamily.InterNetworkV6 && !a.IsIPv6LinkLocal && !a.IsIPv6SiteLocal
            && !a.IsIPv6UniqueLocal && !a.IsIPv6Multicast;
    }
}
