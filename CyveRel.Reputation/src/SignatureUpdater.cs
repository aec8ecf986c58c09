using Microsoft.Extensions.Logging;
using CyveRel.Core;

namespace CyveRel.Reputation;

/// <summary>
/// Пополняет справочник шпионов из публичных лент (<see cref="IThreatFeed"/>), каждую — под её именем.
/// </summary>
public sealed class SignatureUpdater(IEnumerable<IThreatFeed> feeds, ISignatureStore store,
                                     FeedOptions options, ILogger<SignatureUpdater> log)
{
    /// <summary>Signatures written in one transaction; a full dump holds far more.</summary>
    private const int BatchSize = 5000;

    /// <summary>
    /// Returns the catalog's size after the update; a feed that fails is logged and skipped, and
    /// the batches it already wrote stay.
    /// </summary>
    public async Task<int> UpdateAsync(CancellationToken ct)
    {
        await store.InitializeAsync(ct);
        if (options.Enabled)
        {
            foreach (var feed in feeds)
            {
                if (!Allowed(feed.Name)) continue;
                try
                {
                    var batch = new List<Signature>(BatchSize);
                    await foreach (var signature in feed.FetchAsync(ct))
                    {
                        batch.Add(signature);
                        if (batch.Count < BatchSize) continue;
                        await store.UpsertAsync(batch, feed.Name, ct);
                        batch.Clear();
                    }
                    await store.UpsertAsync(batch, feed.Name, ct);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    log.LogWarning(ex, "Лента {Feed} упала — пропускаю", feed.Name);
                }
            }
            await store.SetMetaAsync("last_update", DateTime.UtcNow.ToString("o"), ct);
        }

        var total = await store.CountAsync(ct);
        log.LogInformation("Справочник шпионов: {N} записей", total);
        return total;
    }

    private bool Allowed(string feedName) => feedName switch
    {
        "hosts" => options.UseHosts,
        "threatfox" => options.UseThreatFox,
        "malwarebazaar" => options.UseMalwareBazaar,
        _ => true,
    };
}
