/*
 * Downloads a threat feed over HTTP and streams it back as split CSV rows. The whole body is
 * buffered in memory and then read line by line, either directly or, when it starts with the zip
 * signature, from one entry of the archive. A non-success status ends the sequence empty after a
 * warning.
 */
using System.IO.Compression;
using System.Text;
using Microsoft.Extensions.Logging;

namespace CyveRel.Reputation;

/// <summary>Скачивает фид (zip или сырой txt/csv) и отдаёт его строки по одной; пустые строки и «#» пропускаются.</summary>
internal static class FeedDownload
{
    public static async IAsyncEnumerable<string[]> RowsAsync(HttpClient http, string url, string? authKey, ILogger log, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        if (!string.IsNullOrEmpty(authKey)) req.Headers.Add("Auth-Key", authKey);
        // ResponseHeadersRead lets the status be checked before the body is read.
        using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!resp.IsSuccessStatusCode)
        {
            log.LogWarning("{Url}: HTTP {Code}", url, (int)resp.StatusCode);
            yield break;
        }
        var bytes = await resp.Content.ReadAsByteArrayAsync(ct);
        // Zip detection rests only on the first two bytes, not on headers or the URL; a body of
        // two bytes or fewer is read as text.
        bool isZip = bytes.Length > 2 && bytes[0] == 0x50 && bytes[1] == 0x4B; // "PK"
        using var ms = new MemoryStream(bytes);
        using var zip = isZip ? new ZipArchive(ms, ZipArchiveMode.Read) : null;
        // Takes the first entry ending in .csv, else the first entry; an empty archive gives null
        // and ends the sequence.
        Stream? cs = zip is null ? ms : (zip.Entries.FirstOrDefault(e => e.Name.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)) ?? zip.Entries.FirstOrDefault())?.Open();
        if (cs is null) yield break;
        using var reader = new StreamReader(cs, Encoding.UTF8);
        string? line;
        while ((line = await reader.ReadLineAsync(ct)) != null)
        {
            ct.ThrowIfCancellationRequested();
            var t = line.Trim();
            // The check runs after trimming, so indented '#' lines are skipped too.
            if (t.Length == 0 || t[0] == '#') continue;
            yield return Csv.SplitLine(t);
        }
    }
}
