/*
 * Builds a case-insensitive identity for an artifact. Category, location, name and the normalized
 * target are joined with '|' and the whole key is lowercased. The key is then hashed with SHA-256
 * into 64 lowercase hex characters, so only differences in case never produce a new id.
 */
using System.Security.Cryptography;
using System.Text;

namespace CyveRel.Core;

public static class StableId
{
    public static string Compute(string category, string location, string name, string? target = null)
    {
        var key = $"{category}|{location}|{name}|{PathResolver.Normalize(target)}".ToLowerInvariant();
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))).ToLowerInvariant();
    }
}
