/*
 * Classifies a file's signature in two independent steps, reading the signer certificate from the
 * file and then asking TrustVerifier.IsTrusted, and merges both outcomes into one SigInfo.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;

namespace CyveRel.Windows;

/// <summary>
/// Двухшаговая проверка: 1) извлечь сертификат из
/// встроенной подписи; 2) проверить доверие к файлу.
/// </summary>
[SupportedOSPlatform("windows")]
public static class Authenticode
{
    public static SigInfo Verify(string path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return SigInfo.Unsigned();

        string? publisher = null;
        bool trusted;
        try
        {
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            publisher = cert.GetNameInfo(X509NameType.SimpleName, false);
        }
        catch { }

        try { trusted = TrustVerifier.IsTrusted(path); }
        catch { trusted = false; }

        // Trust wins even when no certificate name was read, so "valid" can come with a null
        // publisher, while a readable but untrusted certificate still counts as signed with status
        // "invalid".
        if (trusted) return new(true, "valid", publisher);
        if (publisher != null) return new(true, "invalid", publisher);
        return SigInfo.Unsigned();
    }
}
