/*
 * Records one difference between two snapshots. Field, OldValue and NewValue stay null where a
 * change kind carries no such value; for example, additions set only NewValue.
 */
namespace CyveRel.Core;

/// <summary>Detected change between two snapshots.</summary>
public sealed record Change
{
    public required string StableId { get; init; }
    public required string Category { get; init; }
    public required string Name { get; init; }
    public required ChangeType Type { get; init; }
    public string? Field { get; init; }
    public string? OldValue { get; init; }
    public string? NewValue { get; init; }
}
