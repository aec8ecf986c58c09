/*
 * Runs one full scan and returns its summary. The snapshot row is opened first, so its id exists
 * before any data is saved. Artifacts from every collector are then gathered, deduplicated by
 * StableId, enriched and saved. Next the risk engine judges them, each finding gets an explanation
 * from its artifact, and findings are saved. Last, the current artifacts are diffed against the
 * previous snapshot, if there is one.
 */
using Microsoft.Extensions.Logging;

namespace CyveRel.Core;

public sealed class Scanner
{
    private readonly IEnumerable<IArtifactCollector> _collectors;
    private readonly ISnapshotStore _store;
    private readonly IReputationClient _reputation;
    private readonly RiskEngine _risk;
    private readonly DiffEngine _diff;
    private readonly IExplainer _explainer;
    private readonly ILogger<Scanner> _log;

    public Scanner(IEnumerable<IArtifactCollector> collectors, ISnapshotStore store, IReputationClient reputation,
        RiskEngine risk, DiffEngine diff, IExplainer explainer, ILogger<Scanner> log)
    {
        _collectors = collectors;
        _store = store;
        _reputation = reputation;
        _risk = risk;
        _diff = diff;
        _explainer = explainer;
        _log = log;
    }

    public async Task<ScanSummary> RunAsync(string trigger, CancellationToken ct)
    {
        // Called on every run, so the store must tolerate repeated initialization.
        await _store.InitializeAsync(ct);
        var snapshotId = await _store.BeginSnapshotAsync(trigger, ct);

        var artifacts = new List<Artifact>();
        foreach (var collector in _collectors)
        {
            try
            {
                await foreach (var artifact in collector.CollectAsync(ct))
                    artifacts.Add(artifact);
            }
            catch (OperationCanceledException)
            {
                // Rethrown so the broad catch below cannot turn a cancelled scan into a logged
                // warning and carry on.
                throw;
            }
            catch (Exception ex)
            {
                // один сломанный коллектор не должен валить весь скан
                _log.LogWarning(ex, "Коллектор {Category} упал — пропускаю", collector.Category);
            }
        }

        // дубликаты по StableId: остаётся последний
        if (artifacts.Count > 0)
        {
            // Later entries overwrite earlier ones. For A1, B, A2 where A1 and A2 share an id, the
            // dictionary holds A2 and B, and the count 2 differs from 3.
            var unique = new Dictionary<string, Artifact>(artifacts.Count);
            foreach (var artifact in artifacts)
                unique[artifact.StableId] = artifact;
            // The list is rebuilt only when a duplicate existed, so a list without duplicates
            // keeps its collection order.
            if (unique.Count != artifacts.Count)
                artifacts = unique.Values.ToList();
        }

        await _reputation.EnrichAsync(artifacts, ct);
        await _store.SaveArtifactsAsync(snapshotId, artifacts, ct);

        IReadOnlyList<Finding> findings = _risk.Evaluate(artifacts);
        // Built again from the deduplicated list. A finding whose StableId is not found is passed
        // through without an explanation.
        var byId = new Dictionary<string, Artifact>(artifacts.Count);
        foreach (var artifact in artifacts)
            byId[artifact.StableId] = artifact;
        findings = findings
            .Select(f => byId.TryGetValue(f.StableId, out var a) ? f with { Explanation = _explainer.Explain(a, f) } : f)
            .ToList();
        await _store.SaveFindingsAsync(snapshotId, findings, ct);

        // On the first scan there is no previous snapshot, so nothing is diffed or saved and the
        // change count is 0.
        IReadOnlyList<Change> changes = Array.Empty<Change>();
        var previousId = await _store.GetPreviousSnapshotIdAsync(snapshotId, ct);
        if (previousId is long prev)
        {
            var previous = await _store.GetArtifactsAsync(prev, ct);
            changes = _diff.Compare(previous, artifacts);
            await _store.SaveChangesAsync(changes, ct);
        }

        // Green findings are not counted separately. Red plus Yellow can be fewer than
        // findings.Count.
        return new ScanSummary(
            snapshotId,
            artifacts.Count,
            findings.Count(f => f.Risk == RiskLevel.Red),
            findings.Count(f => f.Risk == RiskLevel.Yellow),
            changes.Count,
            artifacts,
            findings,
            changes);
    }
}
