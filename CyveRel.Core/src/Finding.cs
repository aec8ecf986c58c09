namespace CyveRel.Core;

/// <summary>Risk verdict attached to an artifact. Explainable:
/// reason codes, not just a score.</summary>
public sealed record Finding
{
    /// <summary>
    /// Links the verdict back to its artifact's StableId.
    /// </summary>
    public required string StableId { get; init; }
    public required RiskLevel Risk { get; init; }
    public required IReadOnlyList<string> ReasonCodes { get; init; }
    /// <summary>
    /// Never negative when produced by RiskEngine.
    /// </summary>
    public int Score { get; init; }
    public string? Explanation { get; init; }
}
