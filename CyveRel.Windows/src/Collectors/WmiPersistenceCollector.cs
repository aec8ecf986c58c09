using System.Management;
using System.Runtime.Versioning;
using CyveRel.Core;

namespace CyveRel.Windows.Collectors;

/// <summary>
/// Detects WMI permanent-event-consumer persistence (CommandLine/ActiveScript consumers).
/// Both carry command lines that are a core fileless-persistence indicator.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WmiPersistenceCollector : IArtifactCollector
{
    public string Category => "WmiSubscription";

    public async IAsyncEnumerable<Artifact> CollectAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        // Yields before the synchronous WMI calls so the caller's first MoveNextAsync returns
        // before connecting and querying.
        await Task.Yield();

        // Results are buffered because C# forbids yield return inside a try block that has a catch
        // clause.
        var found = new List<(string Name, string CommandLine)>();
        try
        {
            var scope = new ManagementScope(@"\\.\root\subscription");
            scope.Connect();

            foreach (var obj in Query(scope, "CommandLineEventConsumer"))
                found.Add((Str(obj["Name"]), Str(obj["CommandLineTemplate"])));

            foreach (var obj in Query(scope, "ActiveScriptEventConsumer"))
                found.Add((Str(obj["Name"]), Str(obj["ScriptFileName"]) is { Length: > 0 } s ? s : "<inline script>"));
        }
        catch
        {
            // Any failure during connect or either query drops everything gathered so far, so the
            // collector reports nothing at all.
            yield break; // WMI subscription ns unavailable
        }

        foreach (var (name, cmd) in found)
        {
            // Cancellation is checked only while yielding, never during the WMI queries.
            ct.ThrowIfCancellationRequested();
            var exe = PathResolver.ExtractExecutable(cmd);
            yield return new Artifact
            {
                StableId = StableId.Compute(Category, @"root\subscription", name, cmd),
                Category = Category,
                Name = name,
                Location = @"root\subscription",
                CommandLine = cmd,
                TargetPath = exe,
                Signed = false,
                SignatureStatus = "unknown",
                FileExists = exe is not null && File.Exists(exe),
                Scope = "machine"
            };
        }
    }

    private static IEnumerable<ManagementBaseObject> Query(ManagementScope scope, string wmiClass)
    {
        using var searcher = new ManagementObjectSearcher(scope, new ObjectQuery($"SELECT * FROM {wmiClass}"));
        // The searcher and its results are disposed only once the caller finishes or abandons
        // enumeration; each object is disposed once the caller moves past it.
        using var results = searcher.Get();
        foreach (var o in results)
            using (o) yield return o;
    }

    private static string Str(object? v) => v?.ToString() ?? "";
}
