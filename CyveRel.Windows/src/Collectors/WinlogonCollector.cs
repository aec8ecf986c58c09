/*
 * Reads the machine-wide Winlogon registry key and yields one artifact for each Shell, Userinit,
 * Taskman or GinaDLL value that is present and non-empty. Each value is checked against its
 * expected form. The executable in each value is resolved, and its signature and SHA-256 are
 * attached. Any value that fails its check has its signature status replaced by "altered".
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Threading;
using Microsoft.Win32;
using CyveRel.Core;

namespace CyveRel.Windows.Collectors;

/// <summary>
/// Winlogon shell/userinit redirection (T1547.004). Default shell is
/// "explorer.exe"; userinit is "userinit.exe". Anything else is the classic
/// persistence vector. Taskman and GinaDLL have no expected value, so any
/// value present there is reported as altered.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WinlogonCollector : IArtifactCollector
{
    private const string KeyPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";
    public string Category => "Winlogon";

    public async IAsyncEnumerable<Artifact> CollectAsync([EnumeratorCancellation] CancellationToken ct)
    {
        // The 64-bit view is requested so that a 32-bit process reads the native key rather than
        // the WOW6432Node copy.
        using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = hive.OpenSubKey(KeyPath);

        // A missing key ends the sequence with no artifacts and no error.
        if (key is null) yield break;

        const string location = @"HKLM\" + KeyPath;

        (string name, string? expected)[] values =
        [
            ("Shell",    "explorer.exe"),
            ("Userinit", null),
            ("Taskman",  null),
            ("GinaDLL",  null),
        ];

        foreach (var (name, expected) in values)
        {
            // Cancellation is checked once per value, before the registry read and the file
            // hashing.
            ct.ThrowIfCancellationRequested();

            var v = key.GetValue(name)?.ToString();
            // Absent or empty values produce no artifact at all.
            if (string.IsNullOrEmpty(v)) continue;

            bool legit = name switch
            {
                "Shell"    => v.Trim().Equals(expected, System.StringComparison.OrdinalIgnoreCase),
                "Userinit" => v.Replace(" ", "").TrimEnd(',')
                              .EndsWith(@"userinit.exe", System.StringComparison.OrdinalIgnoreCase),
                _          => false,
            };

            var target = PathResolver.ExtractExecutable(v);
            var sig = Authenticode.Verify(target);

            // The stable id includes the raw value, so any edit to the command line yields a new
            // id.
            yield return new Artifact
            {
                StableId       = StableId.Compute(Category, location, name, v),
                Category       = Category,
                Name           = name,
                Location       = location,
                TargetPath     = target,
                CommandLine    = v,
                Publisher      = sig.Publisher,
                Signed         = sig.IsSigned,
                SignatureStatus = !legit ? "altered" : sig.Status,
                Sha256         = await Hashing.Sha256FileAsync(target, ct),
                FileExists     = target is not null && File.Exists(target),
                Scope          = "machine",
            };
        }
    }
}
