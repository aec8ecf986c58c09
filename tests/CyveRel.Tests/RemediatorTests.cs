/*
 * Drives Remediator against a snapshot store in a temporary database: one disable-then-restore
 * round trip on a startup-folder file, and refusals for ids that do not exist.
 */
using CyveRel.Core;
using CyveRel.Data;
using CyveRel.Windows;

namespace CyveRel.Tests;

/// <summary>Jobs 4 and 5: disabling a startup-folder item and restoring it from the journal.</summary>
public class RemediatorTests
{
    [Fact]
    public async Task StartupFileGoesToQuarantineAndComesBackByTheJournalId()
    {
        var startup = Temp.Dir();
        var file = Path.Combine(startup, "agent.exe");
        File.WriteAllText(file, "payload");
        var artifact = new Artifact
        {
            StableId = StableId.Compute("StartupFolder", startup, "agent.exe", file),
            Category = "StartupFolder", Name = "agent.exe", Location = startup, TargetPath = file,
        };
        var store = new SnapshotStore(Temp.Db());
        await store.InitializeAsync(CancellationToken.None);
        // The artifact must sit in a saved snapshot, since DisableAsync is given only its
        // StableId.
        await store.SaveArtifactsAsync(await store.BeginSnapshotAsync("test", CancellationToken.None), [artifact], CancellationToken.None);
        var remediator = new Remediator(store);

        var disabled = await remediator.DisableAsync(artifact.StableId, CancellationToken.None);
        Assert.True(disabled.Ok, disabled.Message);
        Assert.False(File.Exists(file));
        // The message is expected to end with the command-line hint that restores this very
        // journal entry.
        Assert.EndsWith($"--restore {disabled.ActionId}", disabled.Message);

        var restored = await remediator.RestoreAsync(disabled.ActionId, CancellationToken.None);
        Assert.True(restored.Ok, restored.Message);
        Assert.Equal("payload", File.ReadAllText(file));
        var journal = await store.ListActionsAsync(CancellationToken.None);
        // Both actions are journalled, and the list is expected to come newest first.
        Assert.Equal(["restore", "disable"], journal.Select(a => a.Action));
    }

    [Fact]
    public async Task UnknownItemsAndActionsAreRefused()
    {
        var store = new SnapshotStore(Temp.Db());
        await store.InitializeAsync(CancellationToken.None);
        var remediator = new Remediator(store);

        // 12345 is simply an id that is absent from the empty journal.
        var restore = await remediator.RestoreAsync(12345, CancellationToken.None);
        Assert.False(restore.Ok);
        Assert.Equal("Действие не найдено.", restore.Message);

        var disable = await remediator.DisableAsync("no-such-id", CancellationToken.None);
        Assert.False(disable.Ok);
        // A refused disable journals nothing, so its ActionId is 0.
        Assert.Equal(0, disable.ActionId);
    }
}
