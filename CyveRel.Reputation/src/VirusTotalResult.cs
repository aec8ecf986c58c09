namespace CyveRel.Reputation;

/// <summary>
/// What VirusTotal says of one file: how many engines call it malicious and its suggested label.
/// </summary>
public sealed record VirusTotalResult(int Malicious, string? Family);
