using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using CyveRel.Core;

namespace CyveRel.Reputation;

/// <summary>
/// Синхронизирует локальный справочник подписей с сервером:
/// скачивает GET /signatures/export?since=... и вливает новые подписи в локальный справочник.
/// </summary>
public sealed class ServerSignatureSync(HttpClient http, ReputationOptions opt,
                                        ISignatureStore store, ILogger<ServerSignatureSync> log)
    : IDataUpdater
{
    /// <summary>Позиция ленты справочника: «добавлены до этого момента»</summary>
    private const string MetaMax = "last_sync_max";
    /// <summary>Когда последний раз дотягивались с сервера</summary>
    private const string MetaRun = "last_sync";

    /// <summary>
    /// Reads the time of the last run, not the feed position; an unreadable or absent value yields
    /// null.
    /// </summary>
    public async Task<DateTime?> LastUpdateAsync(CancellationToken ct)
        => DateTime.TryParse(await store.GetMetaAsync(MetaRun, ct), out var d) ? d.ToUniversalTime() : null;

    public async Task<int> UpdateAsync(CancellationToken ct)
    {
        await store.InitializeAsync(ct);
        // Null on the first run, so the request omits since and asks for everything up to the
        // limit.
        var since = await store.GetMetaAsync(MetaMax, ct);
        var url = opt.BaseUrl + "/signatures/export?limit=300000"
                  + (since is null ? "" : "&since=" + Uri.EscapeDataString(since));
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        if (!string.IsNullOrEmpty(opt.ApiKey))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", opt.ApiKey);
        using var resp = await http.SendAsync(req, ct);
        // Throws on a non-success status before any metadata is written, leaving the feed position
        // unchanged.
        resp.EnsureSuccessStatusCode();
        var data = await resp.Content.ReadFromJsonAsync<ExportResponse>(ct);
        var items = data?.Items ?? [];
        if (items.Count > 0)
        {
            await store.UpsertAsync(items, "server", ct);
            // следующий запуск попросит только то, что добавлено после самой свежей подписи
            await store.SetMetaAsync(MetaMax, items.Max(s => s.AddedAt)!, ct);
        }

        // Written even when nothing new arrived, so the last update time reflects the attempt
        // rather than new data.
        await store.SetMetaAsync(MetaRun, DateTime.UtcNow.ToString("o"), ct);
        var total = await store.CountAsync(ct);
        log.LogInformation("Синхронизация справочника с сервера: всего {N} (+{New})", total, items.Count);
        return total;
    }

    private sealed record ExportResponse(List<Signature> Items);
}
