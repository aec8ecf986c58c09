using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using Microsoft.Win32;
using CyveRel.Core;

namespace CyveRel.Windows.Collectors;

/// <summary>
/// Active Setup: HKLM\Software\Microsoft\Active Setup\Installed Components\{GUID}
/// StubPath выполняется ОДИН раз на пользователя при его первом входе.
/// Классический механизм загрузчика руткитов — заменяет/включает что угодно.
/// Есть зеркало в WOW6432Node (32-битный StubPath).
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ActiveSetupCollector : IArtifactCollector
{
    public string Category => "ActiveSetup";

    /// <summary>
    /// The key is read a second time at its WOW6432Node path, where 64-bit Windows registers 32-bit
    /// components, so those are listed under the key that really holds them and apart from a
    /// 64-bit component with the same StubPath.
    /// </summary>
    private static readonly (RegistryView View, string Path)[] Keys =
    {
        (RegistryView.Registry64, @"SOFTWARE\Microsoft\Active Setup\Installed Components"),
        (RegistryView.Registry64, @"SOFTWARE\WOW6432Node\Microsoft\Active Setup\Installed Components"),
    };

    public async IAsyncEnumerable<Artifact> CollectAsync([EnumeratorCancellation] CancellationToken ct)
    {
        foreach (var (view, keyPath) in Keys)
        {
            using var baseKey = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, view);
            using var parent = baseKey.OpenSubKey(keyPath);
            // A view that lacks the key is skipped rather than ending the whole scan.
            if (parent == null) continue;

            foreach (var componentGuid in parent.GetSubKeyNames())
            {
                ct.ThrowIfCancellationRequested();
                using var sub = parent.OpenSubKey(componentGuid);
                var stub = sub?.GetValue("StubPath")?.ToString();
                // Components with no StubPath, or with a blank one, run nothing at logon and
                // produce no artifact.
                if (string.IsNullOrWhiteSpace(stub)) continue;

                // The executable may come back null when no path can be pulled from the command,
                // which is why FileExists checks for null first.
                var exe = PathResolver.ExtractExecutable(stub);
                var sig = Authenticode.Verify(exe);
                // The null-forgiving operator holds because a null sub would have given a null
                // stub and already been skipped above.
                var def = sub!.GetValue(null)?.ToString(); // (Default) — человеческое имя
                // When the (Default) value is absent or empty, the component GUID becomes the
                // display name.
                var name = string.IsNullOrEmpty(def) ? componentGuid : def!;

                var location = $@"HKLM\{keyPath}\{componentGuid}";
                yield return new Artifact
                {
                    StableId = StableId.Compute(this.Category, location, componentGuid, stub),
                    Category = this.Category,
                    Name = name,
                    Location = location,
                    TargetPath = exe,
                    CommandLine = stub,
                    Publisher = sig.Publisher,
                    Signed = sig.IsSigned,
                    SignatureStatus = sig.Status,
                    Sha256 = await Hashing.Sha256FileAsync(exe, ct),
                    FileExists = exe != null && File.Exists(exe),
                    Scope = "machine",
                };
            }
        }
    }
}
