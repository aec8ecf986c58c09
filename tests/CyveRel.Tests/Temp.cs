using System.Security.Cryptography;
using System.Text;

namespace CyveRel.Tests;

/// <summary>Fresh temporary folders and SQLite files for one test.</summary>
public static class Temp
{
    public static string Dir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "cyverel-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Pooling off, so the file is not held open once a test ends.</summary>
    public static string Db() => $"Data Source={Path.Combine(Dir(), "cyverel.db")};Pooling=False";

    public static string Sha256(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
}
