/*
 * Compares two artifact snapshots by StableId and reports additions, re-enablings, target or hash
 * modifications, and removals. DNS cache and connection entries are skipped entirely. Compare
 * first builds lookup maps from the non-volatile items of each snapshot. It then walks the current
 * list against the previous map, and finally walks the previous list against the current map to
 * find removals.
 */
namespace CyveRel.Core;

public sealed class DiffEngine
{
    // Ephemeral categories never generate change alerts.
    private static bool Volatile(string category) =>
        category is "DnsCache" or "Connection";

    /// <summary>
    /// Output lists the current-list results first, then removals in previous-list order. One
    /// current artifact can produce both a Reenabled and a Modified change.
    /// </summary>
    public IReadOnlyList<Change> Compare(
        IReadOnlyList<Artifact> previous,
        IReadOnlyList<Artifact> current)
    {
        var changes = new List<Change>();
        var prev = Index(previous.Where(a => !Volatile(a.Category)).ToList());
        var curr = Index(current.Where(a => !Volatile(a.Category)).ToList());

        foreach (var artifact in current)
        {
            if (Volatile(artifact.Category))
                continue;
            if (!prev.TryGetValue(artifact.StableId, out var old))
            {
                changes.Add(new Change
                {
                    StableId = artifact.StableId,
                    Category = artifact.Category,
                    Name = artifact.Name,
                    Type = ChangeType.Added,
                    NewValue = artifact.TargetPath ?? artifact.CommandLine
                });
                continue;
            }

            // Only a false-to-true switch is reported; disabling an item produces no change.
            if (!old.Enabled && artifact.Enabled)
            {
                changes.Add(new Change
                {
                    StableId = artifact.StableId,
                    Category = artifact.Category,
                    Name = artifact.Name,
                    Type = ChangeType.Reenabled,
                    Field = "enabled",
                    OldValue = "false",
                    NewValue = "true"
                });
            }

            // The target falls back to the command line when there is no path. A switch from a
            // path of "a.exe" to a command line of "x" therefore counts as a target change.
            var oldTarget = old.TargetPath ?? old.CommandLine;
            var newTarget = artifact.TargetPath ?? artifact.CommandLine;
            // The comparison ignores case, so "C:\A.exe" and "c:\a.exe" are treated as equal.
            var targetChanged = !string.Equals(oldTarget, newTarget, StringComparison.OrdinalIgnoreCase);
            // Two null hashes compare equal, while a hash appearing or disappearing counts as
            // changed.
            var hashChanged = !string.Equals(old.Sha256, artifact.Sha256, StringComparison.OrdinalIgnoreCase);
            // When both the target and the hash differ, only one Modified change is emitted, with
            // Field set to "target" and the old and new target values.
            if (targetChanged || hashChanged)
            {
                changes.Add(new Change
                {
                    StableId = artifact.StableId,
                    Category = artifact.Category,
                    Name = artifact.Name,
                    Type = ChangeType.Modified,
                    Field = targetChanged ? "target" : "sha256",
                    OldValue = targetChanged ? oldTarget : old.Sha256,
                    NewValue = targetChanged ? newTarget : artifact.Sha256
                });
            }
        }

        foreach (var old in previous)
        {
            if (Volatile(old.Category))
                continue;
            // A previous item whose StableId now appears only under a volatile category is missing
            // from curr, so it is reported as Removed.
            if (!curr.ContainsKey(old.StableId))
            {
                changes.Add(new Change
                {
                    StableId = old.StableId,
                    Category = old.Category,
                    Name = old.Name,
                    Type = ChangeType.Removed,
                    OldValue = old.TargetPath ?? old.CommandLine
                });
            }
        }

        return changes;
    }

    private static Dictionary<string, Artifact> Index(IReadOnlyList<Artifact> items)
    {
        var map = new Dictionary<string, Artifact>(items.Count);
        // Duplicate StableIds are not rejected; the last item with a given id replaces earlier
        // ones in the map.
        foreach (var item in items) map[item.StableId] = item;
        return map;
    }
}
