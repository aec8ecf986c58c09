namespace CyveRel.Reputation;

public interface IVirusTotalClient
{
    /// <summary>
    /// False means CheckAsync must not be called.
    /// </summary>
    bool Enabled { get; }
    /// <summary>
    /// Null when the file is unknown to VirusTotal or the lookup failed.
    /// </summary>
    Task<VirusTotalResult?> CheckAsync(string sha256, CancellationToken ct);
}
