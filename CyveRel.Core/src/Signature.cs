namespace CyveRel.Core;

/// <summary>One indicator in the known-bad catalog.</summary>
public sealed record Signature(
    string Indicator,
    string IndType,
    string? Family,
    string Source,
    string AddedAt
);
