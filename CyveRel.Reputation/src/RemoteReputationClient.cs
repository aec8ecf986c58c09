/*
 * Sends each distinct SHA-256 among the artifacts to the reputation service in one POST and writes
 * the returned verdicts back onto the matching artifacts. Artifacts without a hash are left alone
 * on this path. If the service is disabled, or any step of the request throws, the whole list goes
 * to the fallback client instead.
 */
using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using CyveRel.Core;

namespace CyveRel.Reputation;

public sealed record ReputationOptions
{
    public string BaseUrl { get; init; } = "https://api.scanner-cloud.example/v1";
    public string? ApiKey { get; init; }
    public bool Enabled { get; init; } = true;
}

/// <summary>
/// Клиент сервиса репутации: батчим файлы по sha256.
/// При недоступности API — fallback на локальную проверку.
/// </summary>
public sealed class RemoteReputationClient : IReputationClient
{
    private readonly HttpClient _http;
    private readonly ReputationOptions _options;
    private readonly SignatureReputationClient _fallback;
    private readonly ILogger<RemoteReputationClient> _log;

    public RemoteReputationClient(HttpClient http, ReputationOptions options,
        SignatureReputationClient fallback, ILogger<RemoteReputationClient> log)
    { _http = http; _options = options; _fallback = fallback; _log = log; }

    public async Task EnrichAsync(IReadOnlyList<Artifact> artifacts, CancellationToken ct)
    {
        if (!_options.Enabled) { await _fallback.EnrichAsync(artifacts, ct); return; }

        // Duplicate hashes collapse to the first artifact's signature, publisher and path. All
        // artifacts that share that hash still receive its verdict below.
        var items = artifacts.Where(a => a.Sha256 is not null)
            .Select(a => new FileItem(a.Sha256!, a.Signed, a.Publisher, PathResolver.Normalize(a.TargetPath)))
            .DistinctBy(i => i.Sha256).ToList();

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, _options.BaseUrl + "/reputation/files");
            // The request body is an object with a single items array.
            req.Content = JsonContent.Create(new { items });
            if (!string.IsNullOrEmpty(_options.ApiKey))
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _options.ApiKey);

            using var resp = await _http.SendAsync(req, ct);
            // A non-success status throws here and is routed to the fallback in the catch.
            resp.EnsureSuccessStatusCode();
            var body = await resp.Content.ReadFromJsonAsync<FilesResponse>(ct);
            // Case-insensitive keys let an upper-case hash in the response match a lower-case one
            // on an artifact. If a hash repeats in the results, the last entry wins.
            var verdicts = new Dictionary<string, VerdictDto>(StringComparer.OrdinalIgnoreCase);
            // A null body yields no verdicts, so nothing changes and the fallback does not run.
            foreach (var v in body?.Results ?? new()) verdicts[v.Sha256] = v;

            foreach (var a in artifacts)
            {
                if (a.Sha256 is not null && verdicts.TryGetValue(a.Sha256, out var v))
                {
                    a.Verdict = v.Verdict;
                    a.Family = v.Family;
                    a.MatchSource = v.Source;
                    // Family and MatchSource are overwritten even when null. Prevalence keeps its
                    // earlier value when the service sends none.
                    a.Prevalence = v.Prevalence ?? a.Prevalence;
                }
            }
            _log.LogInformation("api.scanner-cloud.example: вердиктов {N}", verdicts.Count);
        }
        catch (Exception ex)
        {
            // A cancelled request is also caught here and passed to the fallback with the same
            // token.
            _log.LogWarning(ex, "api.scanner-cloud.example недоступен — локальный справочник");
            await _fallback.EnrichAsync(artifacts, ct);
        }
    }

    private sealed record FileItem(string Sha256, bool Signed, string? PublisherCn, string? NormPath);

    private sealed record FilesResponse(List<VerdictDto> Results);

    private sealed record VerdictDto(
        string Sha256, string Verdict, string? Family, string Source, string? Prevalence);
}
