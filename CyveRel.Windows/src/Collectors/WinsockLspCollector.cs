using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;
using CyveRel.Core;

namespace CyveRel.Windows.Collectors;

/// <summary>
/// Winsock LSP и провайдеры пространств имён: DLL из каталогов WinSock2 грузится в каждый процесс,
/// который открывает сокет, — способ перехватывать сетевой трафик.
/// Protocol_Catalog9: путь к DLL — начало двоичного PackedCatalogItem (ANSI, до нуля);
/// NameSpace_Catalog5: строка LibraryPath.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WinsockLspCollector : IArtifactCollector
{
    private const string Root = @"SYSTEM\CurrentControlSet\Services\WinSock2\Parameters";

    public string Category => "WinsockLsp";

    /// <summary>
    /// Catalog_Entries64 holds the providers of 64-bit processes and Catalog_Entries those of
    /// 32-bit ones, so both are read.
    /// </summary>
    private static readonly (string Catalog, string Value)[] Catalogs =
    {
        (@"Protocol_Catalog9\Catalog_Entries", "PackedCatalogItem"),
        (@"Protocol_Catalog9\Catalog_Entries64", "PackedCatalogItem"),
        (@"NameSpace_Catalog5\Catalog_Entries", "LibraryPath"),
        (@"NameSpace_Catalog5\Catalog_Entries64", "LibraryPath"),
    };

    public async IAsyncEnumerable<Artifact> CollectAsync([EnumeratorCancellation] CancellationToken ct)
    {
        // The 64-bit view is forced so a 32-bit process still reads the native catalogs.
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

        foreach (var (catalog, valueName) in Catalogs)
        {
            using var entries = hklm.OpenSubKey($@"{Root}\{catalog}");
            if (entries is null) continue;

            foreach (var entry in entries.GetSubKeyNames())
            {
                ct.ThrowIfCancellationRequested();
                using var sub = entries.OpenSubKey(entry);
                var raw = sub?.GetValue(valueName) switch
                {
                    byte[] packed => AnsiZ(packed),
                    string s => s,
                    _ => null,
                };
                if (string.IsNullOrWhiteSpace(raw)) continue;

                var dll = Environment.ExpandEnvironmentVariables(raw.Trim());
                var sig = Authenticode.Verify(dll);
                var location = $@"HKLM\{Root}\{catalog}\{entry}";

                yield return new Artifact
                {
                    StableId = StableId.Compute(Category, location, entry, dll),
                    Category = Category,
                    Name = $"{Path.GetFileName(dll)} ({entry})",
                    Location = location,
                    TargetPath = dll,
                    Publisher = sig.Publisher,
                    Signed = sig.IsSigned,
                    SignatureStatus = sig.Status,
                    Sha256 = await Hashing.Sha256FileAsync(dll, ct),
                    FileExists = File.Exists(dll),
                    Scope = "machine",
                };
            }
        }
    }

    /// <summary>
    /// Reads the zero-terminated string at the start of the blob in the system's ANSI code page.
    /// </summary>
    private static string? AnsiZ(byte[] data)
    {
        var end = Array.IndexOf(data, (byte)0);
        var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
        try { return Marshal.PtrToStringAnsi(handle.AddrOfPinnedObject(), end < 0 ? data.Length : end); }
        finally { handle.Free(); }
    }
}
