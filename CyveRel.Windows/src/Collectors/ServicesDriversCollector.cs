/*
 * Walks the subkeys of the services registry root in the 64-bit view of HKLM and yields one
 * Artifact for each boot, system or automatic-start entry. Each artifact is tagged Driver or
 * Service from its Type value. The file path is taken from ImagePath through ResolveImagePath,
 * then from ServiceDll, then from an existing System32\drivers\<name>.sys file, in that order. The
 * path, which may stay null, is passed to Authenticode.Verify, Hashing.Sha256FileAsync and
 * StableId.Compute. Artifacts are produced lazily, with cancellation checked once per subkey.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;
using CyveRel.Core;

namespace CyveRel.Windows.Collectors;

/// <summary>
/// Enumerates Windows services and kernel drivers from HKLM\SYSTEM\CurrentControlSet\Services.
/// Drivers emit Category "Driver"; non-driver services emit "Service" for autoruns.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ServicesDriversCollector : IArtifactCollector
{
    private const string Root = @"SYSTEM\CurrentControlSet\Services";

    public string Category => "Service";

    public async IAsyncEnumerable<Artifact> CollectAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var services = hklm.OpenSubKey(Root);
        if (services is null) yield break;

        foreach (var name in services.GetSubKeyNames())
        {
            ct.ThrowIfCancellationRequested();

            using var sub = services.OpenSubKey(name);
            if (sub is null) continue;

            // Values that are missing or not stored as a DWORD become -1, so an entry without
            // Start fails the range check below and is skipped.
            var type = sub.GetValue("Type") as int? ?? -1;
            var start = sub.GetValue("Start") as int? ?? -1;
            // Only Start values 0 to 2 (boot, system, automatic) pass, so demand-start (3) and
            // disabled (4) entries are dropped.
            if (start is < 0 or > 2) continue;

            var imagePath = sub.GetValue("ImagePath")?.ToString();
            var resolved = ResolveImagePath(imagePath);
            if (resolved is null)
            {
                // Kernel drivers may omit ImagePath; fall back to ServiceDll or SystemRoot\System32\drivers\<name>.sys
                resolved = sub.GetValue("ServiceDll")?.ToString();
            }
            if (resolved is null)
            {
                // The guessed path is kept only when the file exists, so resolved can still be
                // null after this block.
                var guessed = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                    "System32", "drivers", name + ".sys");
                if (File.Exists(guessed)) resolved = guessed;
            }

            // Types 1 and 2 are the kernel and file system driver types. Every other Type value,
            // including a missing one (-1), is treated as a service.
            var isDriver = type is 1 or 2;
            var sig = Authenticode.Verify(resolved);
            var category = isDriver ? "Driver" : "Service";
            var location = @"HKLM\SYSTEM\CurrentControlSet\Services\" + name;

            yield return new Artifact
            {
                StableId = StableId.Compute(category, location, name, resolved),
                Category = category,
                Name = name,
                Location = location,
                TargetPath = resolved,
                CommandLine = imagePath,
                Publisher = sig.Publisher,
                Signed = sig.IsSigned,
                SignatureStatus = sig.Status,
                Sha256 = await Hashing.Sha256FileAsync(resolved, ct),
                FileExists = resolved is not null && File.Exists(resolved),
                Enabled = true,                 // Start < 4 means not disabled
                Scope = "machine",
            };
        }
    }

    /// <summary>
    /// For example, \SystemRoot\System32\drivers\x.sys becomes &lt;Windows
    /// folder&gt;\System32\drivers\x.sys, and \??\C:\x.sys becomes C:\x.sys. A head with none of
    /// the three prefixes is returned as extracted.
    /// </summary>
    private static string? ResolveImagePath(string? imagePath)
    {
        if (string.IsNullOrWhiteSpace(imagePath)) return null;
        var head = PathResolver.ExtractExecutable(imagePath);
        if (head is null) return null;

        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // ImagePath values commonly start with \SystemRoot\... or system32\...
        if (head.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase))
            head = Path.Combine(windows, head[@"\SystemRoot\".Length..]);
        else if (head.StartsWith(@"\??\", StringComparison.OrdinalIgnoreCase))
            head = head[@"\??\".Length..];   // native NT prefix
        else if (head.StartsWith("system32", StringComparison.OrdinalIgnoreCase))
            head = Path.Combine(windows, head);
        return head;
    }
}
