/*
 * Lists programs that Windows is configured to launch in place of, or alongside, other
 * executables, by enumerating per-image subkeys under two HKLM locations in the 64-bit registry
 * view. Each subkey with a non-empty Debugger or MonitorProcess value yields one artifact. The
 * executable is taken from that command line, then signature-checked and hashed, and its existence
 * is recorded. The IFEO pass finishes and closes its key before the SilentProcessExit pass opens
 * its own.
 */
using Microsoft.Win32;
using CyveRel.Core;

namespace CyveRel.Windows.Collectors;

/// <summary>
/// IFEO / SilentProcessExit — запуск произвольной программы вместо исполняемого файла.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class ImageHijacksCollector : IArtifactCollector
{
    public string Category => "ImageHijack";

    private const string Ifeo =
        @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options";
    private const string SilentExit =
        @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SilentProcessExit";

    public async IAsyncEnumerable<Artifact> CollectAsync([System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        // The 64-bit view makes a 32-bit process read the native keys rather than the redirected
        // WOW6432Node copy.
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

        using (var ifeo = hklm.OpenSubKey(Ifeo))
        {
            // If the root key is absent, this pass yields nothing, but the SilentProcessExit pass
            // below still runs.
            if (ifeo is not null)
            foreach (var name in ifeo.GetSubKeyNames())
            {
                ct.ThrowIfCancellationRequested();
                using var key = ifeo.OpenSubKey(name);
                // The subkey can disappear between enumeration and opening, so a null key is
                // treated like a missing value; non-string values are reduced to their ToString
                // form.
                var debugger = key?.GetValue("Debugger")?.ToString();
                if (string.IsNullOrEmpty(debugger)) continue;

                var target = PathResolver.ExtractExecutable(debugger);
                var sig = Authenticode.Verify(target);
                // The location includes the subkey name, so every image gets its own path in the
                // report.
                var loc = $@"HKLM\{Ifeo}\{name}";

                // The stable id mixes in the raw command line, so pointing Debugger at a different
                // program changes the id.
                yield return new Artifact
                {
                    StableId = StableId.Compute(Category, loc, name, debugger),
                    Category = Category,
                    Name = $"{name} → Debugger",
                    Location = loc,
                    TargetPath = target,
                    CommandLine = debugger,
                    Sha256 = await Hashing.Sha256FileAsync(target, ct),
                    Publisher = sig.Publisher,
                    Signed = sig.IsSigned,
                    SignatureStatus = sig.Status,
                    FileExists = target is not null && System.IO.File.Exists(target),
                    Scope = "machine",
                };
            }
        }

        using var isep = hklm.OpenSubKey(SilentExit);
        if (isep is not null)
        foreach (var name in isep.GetSubKeyNames())
        {
            ct.ThrowIfCancellationRequested();
            using var key = isep.OpenSubKey(name);
            var mon = key?.GetValue("MonitorProcess")?.ToString();
            // Only MonitorProcess matters here; subkeys holding only other values are skipped.
            if (string.IsNullOrEmpty(mon)) continue;

            var target = PathResolver.ExtractExecutable(mon);
            var sig = Authenticode.Verify(target);
            var loc = $@"HKLM\{SilentExit}\{name}";

            yield return new Artifact
            {
                StableId = StableId.Compute(Category, loc, name, mon),
                Category = Category,
                Name = $"{name} → SilentProcessExit",
                Location = loc,
                TargetPath = target,
                CommandLine = mon,
                Sha256 = await Hashing.Sha256FileAsync(target, ct),
                Publisher = sig.Publisher,
                Signed = sig.IsSigned,
                SignatureStatus = sig.Status,
                FileExists = target is not null && System.IO.File.Exists(target),
                Scope = "machine",
            };
        }
    }
}
