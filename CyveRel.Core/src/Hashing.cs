using System.Security.Cryptography;

namespace CyveRel.Core;

/// <summary>File hashes for collected artifacts.</summary>
public static class Hashing
{
    /// <summary>
    /// Lower-case hex SHA-256 of the file; null when the path is null, the file is missing or it
    /// cannot be read.
    /// </summary>
    public static async Task<string?> Sha256FileAsync(string? path, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
        try
        {
            await using var fs = File.OpenRead(path);
            return Convert.ToHexString(await SHA256.HashDataAsync(fs, ct)).ToLowerInvariant();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
