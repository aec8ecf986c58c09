using CyveRel.Core;

namespace CyveRel.Reputation;

/// <summary>
/// Реализация «Данных» для справочника, который пополняют сторонние публичные списки:
/// действие — <see cref="SignatureUpdater.UpdateAsync"/>.
/// </summary>
public sealed class FeedDataUpdater(SignatureUpdater updater, ISignatureStore store)
    : IDataUpdater
{
    /// <summary>
    /// Reads the last_update key that the feed updater is expected to write; unparseable values
    /// give null.
    /// </summary>
    public async Task<DateTime?> LastUpdateAsync(CancellationToken ct)
        => DateTime.TryParse(await store.GetMetaAsync("last_update", ct), out var d) ? d.ToUniversalTime() : null;

    public Task<int> UpdateAsync(CancellationToken ct) => updater.UpdateAsync(ct);
}
