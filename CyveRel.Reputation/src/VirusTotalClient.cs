/*
 * Looks up one SHA-256 on VirusTotal and reduces the answer to a count of engines that call it
 * malicious plus an optional label; every failure except the caller's own cancellation ends as
 * null.
 */
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace CyveRel.Reputation;

/// <summary>
/// Справка VirusTotal v3 по SHA-256: GET {BaseUrl}/files/{sha256} с заголовком x-apikey.
/// </summary>
public sealed class VirusTotalClient(HttpClient http, VtOptions options, ILogger<VirusTotalClient> log)
    : IVirusTotalClient
{
    /// <summary>
    /// Only the key decides this; BaseUrl is not checked.
    /// </summary>
    public bool Enabled => !string.IsNullOrEmpty(options.ApiKey);

    public async Task<VirusTotalResult?> CheckAsync(string sha256, CancellationToken ct)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, $"{options.BaseUrl}/files/{sha256}");
            req.Headers.Add("x-apikey", options.ApiKey);
            using var resp = await http.SendAsync(req, ct);
            // 404 is VirusTotal's answer for a file it has never seen.
            if (resp.StatusCode == HttpStatusCode.NotFound) return null;
            // Any other non-success status throws here and becomes a logged null in the general
            // catch below.
            resp.EnsureSuccessStatusCode();

            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            // A missing data, attributes, last_analysis_stats or malicious property throws and
            // likewise ends as null; only the classification label is optional.
            var attributes = doc.RootElement.GetProperty("data").GetProperty("attributes");
            var malicious = attributes.GetProperty("last_analysis_stats").GetProperty("malicious").GetInt32();
            string? label = null;
            if (attributes.TryGetProperty("popular_threat_classification", out var classification)
                && classification.TryGetProperty("suggested_threat_label", out var l))
                label = l.GetString();
            return new VirusTotalResult(malicious, label);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only a cancellation of the caller's token propagates; an HttpClient timeout is not
            // ct's cancellation, so it is logged and returns null.
            throw;
        }
        catch (Exception ex)
        {
            log.LogWarning(ex, "VirusTotal: запрос по {Sha256} не удался", sha256);
            return null;
        }
    }
}
