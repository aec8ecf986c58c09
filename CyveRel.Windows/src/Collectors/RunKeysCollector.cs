/*
 * Lists autostart entries from the registry Run and RunOnce keys and then from the user and common
 * Startup folders, yielding one Artifact for each value or file. Each Artifact carries the
 * executable path taken from it, its Authenticode result and its SHA-256. Work happens lazily as
 * the consumer pulls items. Cancellation is checked before each value or file, and each hash is
 * awaited before its item is yielded.
 */
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using Microsoft.Win32;
using CyveRel.Core;

namespace CyveRel.Windows.Collectors;

[SupportedOSPlatform("windows")]
public sealed class RunKeysCollector : IArtifactCollector
{
    public string Category => "Run";

    /// <summary>
    /// The machine Run key is read a second time at its WOW6432Node path, where 64-bit Windows keeps
    /// the 32-bit view's values, so values that a plain 64-bit read would not show are still listed
    /// under the key that really holds them; per-user keys are read through the 64-bit view alone.
    /// </summary>
    private static readonly (RegistryHive Hive, RegistryView View, string Path, string Scope)[] Keys =
    {
        (RegistryHive.LocalMachine, RegistryView.Registry64, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "machine"),
        (RegistryHive.LocalMachine, RegistryView.Registry64, @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce", "machine"),
        (RegistryHive.LocalMachine, RegistryView.Registry64, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run", "machine"),
        (RegistryHive.CurrentUser,  RegistryView.Registry64, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "user"),
        (RegistryHive.CurrentUser,  RegistryView.Registry64, @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce", "user"),
    };

    public async IAsyncEnumerable<Artifact> CollectAsync([EnumeratorCancellation] CancellationToken ct)
    {
        foreach (var (hive, view, path, scope) in Keys)
        {
            // The base key and subkey are opened for each table entry and disposed when that
            // iteration ends; a missing subkey yields nothing for that entry.
            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
            using var rk = baseKey.OpenSubKey(path);
            if (rk is null) continue;

            // The hive enum prints by name, so the HKLM Run entry becomes
            // "LocalMachine\SOFTWARE\Microsoft\Windows\CurrentVersion\Run", and the WOW6432Node
            // path gives a distinct Location and StableId.
            var loc = $"{hive}\\{path}";
            foreach (var valueName in rk.GetValueNames())
            {
                ct.ThrowIfCancellationRequested();
                // Values that are not strings are turned into text by ToString, and a value that
                // has vanished since GetValueNames becomes an empty string.
                var raw = rk.GetValue(valueName)?.ToString() ?? "";
                var exe = PathResolver.ExtractExecutable(raw);

                var sig = Authenticode.Verify(exe);
                yield return new Artifact
                {
                    StableId = StableId.Compute(Category, loc, valueName, exe),
                    Category = Category,
                    Name = valueName,
                    Location = loc,
                    TargetPath = exe,
                    CommandLine = raw,
                    Publisher = sig.Publisher,
                    Signed = sig.IsSigned,
                    SignatureStatus = sig.Status,
                    Sha256 = await Hashing.Sha256FileAsync(exe, ct),
                    FileExists = exe is not null && File.Exists(exe),
                    Enabled = true,
                    Scope = scope,
                };
            }
        }

        // Startup folders
        var startupDirs = new[]
        {
            (Path: Environment.GetFolderPath(Environment.SpecialFolder.Startup), Scope: "user"),
            (Path: Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), Scope: "machine"),
        };

        foreach (var (dir, scope) in startupDirs)
        {
            // GetFolderPath returns an empty string when the folder is not defined for this
            // account, so such folders are skipped with those that do not exist.
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) continue;
            // Only files directly in the folder are listed; subfolders are not walked.
            foreach (var file in Directory.EnumerateFiles(dir))
            {
                ct.ThrowIfCancellationRequested();
                // desktop.ini holds folder display settings, not a startup item.
                if (Path.GetFileName(file).Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;

                // Shortcuts are resolved to their target; if resolution yields null, the .lnk file
                // itself is used, so exe is never null here.
                string? target = file.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)
                    ? LnkResolver.ResolveTarget(file) : file;
                var exe = target ?? file;

                var sig = Authenticode.Verify(exe);
                // These items use the category "StartupFolder", not the Run category, and carry no
                // CommandLine; Enabled is left unset.
                yield return new Artifact
                {
                    StableId = StableId.Compute("StartupFolder", dir, Path.GetFileName(file), exe),
                    Category = "StartupFolder",
                    Name = Path.GetFileName(file),
                    Location = dir,
                    TargetPath = exe,
                    Publisher = sig.Publisher,
                    Signed = sig.IsSigned,
                    SignatureStatus = sig.Status,
                    Sha256 = await Hashing.Sha256FileAsync(exe, ct),
                    FileExists = File.Exists(exe),
                    Scope = scope,
                };
            }
        }
    }
}
