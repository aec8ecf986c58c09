/*
 * Bundles one snapshot's artifacts, findings and changes alongside their count fields.
 */
namespace CyveRel.Core;

public sealed record ScanSummary(
    long SnapshotId,
    int ArtifactCount,
    int RedCount,
    int YellowCount,
    int ChangeCount,
    IReadOnlyList<Artifact> Artifacts,
    IReadOnlyList<Finding> Findings,
    IReadOnlyList<Change> Changes);
