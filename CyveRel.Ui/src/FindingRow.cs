using System.Windows.Media;
using CyveRel.Core;

namespace CyveRel.Ui;

/// <summary>A grid row: the artifact paired with its risk finding and colour.</summary>
public sealed class FindingRow
{
    public required string StableId { get; init; }
    public required string Category { get; init; }
    public required string Name { get; init; }
    /// <summary>
    /// These properties are not required, so an initializer may leave them null.
    /// </summary>
    public string Publisher { get; init; }
    public string Explanation { get; init; }
    public string TargetPath { get; init; }
    public string Sha256 { get; init; }
    public string Location { get; init; }
    public required Brush RiskColor { get; init; }
    /// <summary>
    /// The finding's risk zone as the "Зона" column shows it.
    /// </summary>
    public required string Zone { get; init; }
    /// <summary>
    /// The finding's score, shown in the "Риск" column.
    /// </summary>
    public int Score { get; init; }

    /// <summary>
    /// Missing publisher shows as an em dash. RiskColor maps Red to OrangeRed, Yellow to Gold, and
    /// any other level to MediumSeaGreen.
    /// </summary>
    public static FindingRow From(Artifact a, Finding f) => new()
    {
        StableId = a.StableId,
        Category = a.Category,
        Name = a.Name,
        Publisher = a.Publisher ?? "—",
        Explanation = f.Explanation,
        TargetPath = a.TargetPath,
        Sha256 = a.Sha256,
        Location = a.Location,
        RiskColor = f.Risk switch
        {
            RiskLevel.Red => Brushes.OrangeRed,
            RiskLevel.Yellow => Brushes.Gold,
            _ => Brushes.MediumSeaGreen
        },
        Zone = f.Risk switch
        {
            RiskLevel.Red => "красная",
            RiskLevel.Yellow => "жёлтая",
            _ => "зелёная"
        },
        Score = f.Score
    };
}
