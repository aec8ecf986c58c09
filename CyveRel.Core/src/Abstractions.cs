/*
 * Contracts that the scan pipeline and its helpers are built on. Collectors yield artifacts, one
 * category each. The reputation client enriches them, and the snapshot store persists snapshots,
 * artifacts, findings, changes and a log of actions. The remediator, signature store, threat feeds
 * and update checker or self-updater cover blocking, undo, indicators and version upgrades.
 */
namespace CyveRel.Core;

public interface IArtifactCollector
{
    string Category { get; }
    /// <summary>
    /// Scanner reads this with await foreach. If it throws anything other than cancellation, the
    /// rest of that collector's output is skipped, but the artifacts already yielded are kept.
    /// </summary>
    IAsyncEnumerable<Artifact> CollectAsync(CancellationToken ct);
}

public interface IChangeMonitor
{
    Task RunAsync(Func<string, CancellationToken, Task> onChange, CancellationToken ct);
}

public interface IDataUpdater
{
    Task<int> UpdateAsync(CancellationToken ct);
    Task<DateTime?> LastUpdateAsync(CancellationToken ct);
}

public interface IExplainer
{
    string Explain(Artifact artifact, Finding finding);
}

public interface IRemediator
{
    Task<ActionResult> DisableAsync(string stableId, CancellationToken ct);
    /// <summary>
    /// Undo is keyed by a long action id, which is the same type that LogActionAsync returns and
    /// GetActionBackupAsync takes.
    /// </summary>
    Task<ActionResult> RestoreAsync(long actionId, CancellationToken ct);
}

public interface IReputationClient
{
    /// <summary>
    /// Returns no list, and Scanner saves the very list it passed right after this call, so any
    /// enrichment has to land on the passed artifacts themselves.
    /// </summary>
    Task EnrichAsync(IReadOnlyList<Artifact> artifacts, CancellationToken ct);
}

public interface ISelfUpdater
{
    Task<bool> TryApplyAsync(VersionInfo latest, CancellationToken ct);
}

public interface ISignatureStore
{
    Task InitializeAsync(CancellationToken ct);
    Task<int> UpsertAsync(IReadOnlyList<Signature> signatures, string source, CancellationToken ct);
    Task<Signature> LookupAsync(string indicator, string indType, CancellationToken ct);
    Task RemoveAsync(string indicator, string indType, CancellationToken ct);
    Task<IReadOnlyList<Signature>> ExportAsync(string sinceIso, int limit, CancellationToken ct);
    Task<int> CountAsync(CancellationToken ct);
    Task<string> GetMetaAsync(string key, CancellationToken ct);
    Task SetMetaAsync(string key, string value, CancellationToken ct);
}

public interface ISnapshotStore
{
    Task InitializeAsync(CancellationToken ct);
    Task<long> BeginSnapshotAsync(string trigger, CancellationToken ct);
    Task SaveArtifactsAsync(long snapshotId, IReadOnlyList<Artifact> artifacts, CancellationToken ct);
    Task SaveFindingsAsync(long snapshotId, IReadOnlyList<Finding> findings, CancellationToken ct);
    Task SaveChangesAsync(IReadOnlyList<Change> changes, CancellationToken ct);
    Task<IReadOnlyList<Artifact>> GetArtifactsAsync(long snapshotId, CancellationToken ct);
    /// <summary>
    /// Scanner treats null as having no earlier snapshot and then skips the diff entirely.
    /// </summary>
    Task<long?> GetPreviousSnapshotIdAsync(long currentSnapshotId, CancellationToken ct);
    Task<Artifact> GetLatestArtifactAsync(string stableId, CancellationToken ct);
    Task<long> LogActionAsync(string stableId, string action, string restorePointId, string backupBlob, string result, CancellationToken ct);
    Task<(string StableId, string Action, string Backup)?> GetActionBackupAsync(long actionId, CancellationToken ct);
    Task<IReadOnlyList<ActionRecord>> ListActionsAsync(CancellationToken ct);
}

public interface IThreatFeed
{
    string Name { get; }
    IAsyncEnumerable<Signature> FetchAsync(CancellationToken ct);
}

public interface IUpdateChecker
{
    Task<VersionInfo> LatestAsync(CancellationToken ct);
}
