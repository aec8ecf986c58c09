/*
 * Holds one collected item's identity, location, target, signature and file facts as init-only
 * values. Verdict, prevalence, family and match source stay settable so they can be filled in
 * after the item is built.
 */
namespace CyveRel.Core;

/// <summary>
/// A collected persistence or injection artifact.
/// </summary>
public sealed record Artifact
{
    /// <summary>
    /// This is the key the diff matches snapshots on, so an item must keep the same value across
    /// collections to count as unchanged.
    /// </summary>
    public required string StableId { get; init; }
    public required string Category { get; init; }
    public required string Name { get; init; }
    public required string Location { get; init; }
    public string? TargetPath { get; init; }
    public string? CommandLine { get; init; }
    public string? Publisher { get; init; }
    public bool Signed { get; init; }
    public string SignatureStatus { get; init; } = "unknown";
    public string? Sha256 { get; init; }
    public bool FileExists { get; init; }
    public bool Enabled { get; init; } = true;
    public string Scope { get; init; } = "machine";

    // Enrichment
    public string Verdict { get; set; } = "unknown";
    public string Prevalence { get; set; } = "unknown";
    public string? Family { get; set; }
    public string? MatchSource { get; set; }
}
