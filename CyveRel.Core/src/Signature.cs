namespace CyveRel.Core;

/// <summary>One indicator in the known-bad catalog (DATABASE.md section 1.2).</summary>
public sealed record Signature(
    string Indicator,
    string IndType,
    string? Family,
    string Source,
    string AddedAt
);
