/*
 * Lists machine-wide COM shell extensions from the 64-bit HKLM registry view and turns each into
 * an Artifact. CollectAsync reads three sources in order (BHO subkeys, delay-load shell service
 * object values, and context-menu handler subkeys under four class kinds) and passes each CLSID to
 * FromClsid. FromClsid resolves the in-process DLL through ResolveClsidDll, checks its signature
 * and hashes it. Entries with no resolvable DLL are dropped, and cancellation is checked before
 * each entry.
 */
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using Microsoft.Win32;
using CyveRel.Core;

namespace CyveRel.Windows.Collectors;

/// <summary>
/// Explorer/IE extensions that load inside every process via COM:
/// Browser Helper Objects, shell service objects (HKLM variants), and
/// context-menu handlers on *, Directory, Folder, and Drive. Point-in-time
/// registry snapshot — no trace needed.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ShellExtensionsCollector : IArtifactCollector
{
    public string Category => "ShellExtension";

    public async IAsyncEnumerable<Artifact> CollectAsync([EnumeratorCancellation] CancellationToken ct)
    {
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

        // Browser Helper Objects: subkeys are the CLSIDs directly.
        using (var bho = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Browser Helper Objects"))
        {
            foreach (var id in bho?.GetSubKeyNames() ?? [])
            {
                ct.ThrowIfCancellationRequested();
                var a = await FromClsid(hklm, id, "BHO", @"…\Explorer\Browser Helper Objects", ct).ConfigureAwait(false);
                // FromClsid always sets Category to "ShellExtension", so BHOs are relabelled here,
                // but their StableId is still computed with the "ShellExtension" prefix.
                if (a is not null) yield return a with { Category = "BHO" };
            }
        }

        // Shell service objects (delay-load): value name → CLSID.
        using (var sso = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\ShellServiceObjectDelayLoad"))
        {
            foreach (var name in sso?.GetValueNames() ?? [])
            {
                ct.ThrowIfCancellationRequested();
                // The null-forgiving operator holds because the loop only has names when sso was
                // opened.
                var clsid = sso!.GetValue(name)?.ToString();
                if (string.IsNullOrEmpty(clsid)) continue;
                var a = await FromClsid(hklm, clsid, name, @"…\ShellServiceObjectDelayLoad", ct).ConfigureAwait(false);
                if (a is not null) yield return a;
            }
        }

        // Context-menu handlers: subkey name is either the CLSID itself or a
        // friendly name whose (Default) value is the CLSID.
        foreach (var kind in new[] { "*", "Directory", "Folder", "Drive" })
        {
            // A missing kind key gives an empty loop, and the using disposes the key at the end of
            // each kind's iteration.
            using var handlers = hklm.OpenSubKey($@"SOFTWARE\Classes\{kind}\shellex\ContextMenuHandlers");
            foreach (var name in handlers?.GetSubKeyNames() ?? [])
            {
                ct.ThrowIfCancellationRequested();
                using var h = handlers!.OpenSubKey(name);
                var clsid = h?.GetValue(null)?.ToString();
                // If the handler subkey has no (Default) value, its own name is taken as the
                // CLSID, e.g. a subkey named "{…}".
                if (string.IsNullOrEmpty(clsid)) clsid = name;
                var a = await FromClsid(hklm, clsid, $"{kind}\\{name}", $@"…\{kind}\shellex\ContextMenuHandlers", ct).ConfigureAwait(false);
                if (a is not null) yield return a;
            }
        }
    }

    private static async Task<Artifact?> FromClsid(RegistryKey hklm, string clsid, string name, string location, CancellationToken ct)
    {
        // Null means neither registry path has an InprocServer32 default value, so no artifact is
        // produced.
        var dll = ResolveClsidDll(hklm, clsid);
        if (dll is null) return null;
        var sig = Authenticode.Verify(dll);
        // The StableId includes location plus CLSID, so the same CLSID registered under two
        // locations yields two distinct ids.
        return new Artifact
        {
            StableId = StableId.Compute("ShellExtension", location + "|" + clsid, name, dll),
            Category = "ShellExtension",
            Name = name,
            Location = location,
            TargetPath = dll,
            CommandLine = clsid,
            Publisher = sig.Publisher,
            Signed = sig.IsSigned,
            SignatureStatus = sig.Status,
            Sha256 = await Hashing.Sha256FileAsync(dll, ct).ConfigureAwait(false),
            FileExists = File.Exists(dll),
            Scope = "machine",
        };
    }

    private static string? ResolveClsidDll(RegistryKey hklm, string clsid)
    {
        // The native Classes path is checked before the Wow6432Node (32-bit) path, and the first
        // non-blank value wins.
        foreach (var pathTemplate in new[]
        {
            $@"SOFTWARE\Classes\CLSID\{clsid}\InprocServer32",
            $@"SOFTWARE\Classes\Wow6432Node\CLSID\{clsid}\InprocServer32",
        })
        {
            using var k = hklm.OpenSubKey(pathTemplate);
            var raw = k?.GetValue(null)?.ToString();
            // Whitespace is trimmed before the quotes, so a value like ` "%SystemRoot%\x.dll" `
            // becomes %SystemRoot%\x.dll before the environment variables are expanded.
            if (!string.IsNullOrWhiteSpace(raw))
                return Environment.ExpandEnvironmentVariables(raw.Trim().Trim('"'));
        }
        return null;
    }
}
