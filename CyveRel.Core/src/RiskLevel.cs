/*
 * Three severities, ordered Green below Yellow below Red. Scanner tallies only Red and Yellow
 * findings.
 */
namespace CyveRel.Core;

public enum RiskLevel
{
    Green = 0,
    Yellow = 1,
    Red = 2,
}
