/*
 * Asks the reputation service for the latest version info with a GET, using the same base URL and
 * optional bearer key as the file lookups. Every failure, whether a non-success status or any
 * exception including cancellation, comes back as null rather than an error.
 */
using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using CyveRel.Core;

namespace CyveRel.Reputation;

/// <summary>Запрос сведений о последней версии у сервиса репутации.</summary>
public sealed class VersionChecker : IUpdateChecker
{
    private readonly HttpClient _http;
    private readonly ReputationOptions _opt;
    private readonly ILogger<VersionChecker> _log;

    public VersionChecker(HttpClient http, ReputationOptions opt, ILogger<VersionChecker> log)
    { _http = http; _opt = opt; _log = log; }

    public async Task<VersionInfo?> LatestAsync(CancellationToken ct)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, _opt.BaseUrl + "/version");
            if (!string.IsNullOrEmpty(_opt.ApiKey))
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _opt.ApiKey);
            using var resp = await _http.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode) return null;
            // A JSON null body also gives null; a body that cannot be parsed throws and is caught
            // below.
            return await resp.Content.ReadFromJsonAsync<VersionInfo>(ct);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Проверка версии не удалась");
            return null;
        }
    }
}
