/*
 * Syncs the signature catalog twice from the in-process stub server and checks that the second run
 * takes only rows newer than the newest one already held.
 */
using Microsoft.Extensions.Logging.Abstractions;
using CyveRel.Data;
using CyveRel.Reputation;

namespace CyveRel.Tests;

/// <summary>Job 8: the catalog synchronised from the program's own server.</summary>
public class ServerSyncTests
{
    [Fact]
    public async Task SecondRunAsksSinceTheNewestAndAddsOnlyWhatIsNewer()
    {
        await using var stub = await Stub.StartAsync();
        var store = new SignatureStore(Temp.Db());
        var sync = new ServerSignatureSync(new HttpClient(), new ReputationOptions { BaseUrl = stub.Url + "/v1" },
            store, NullLogger<ServerSignatureSync>.Instance);

        // The stub's data yields three signatures, and a finished run records a last-update time.
        Assert.Equal(3, await sync.UpdateAsync(CancellationToken.None));
        Assert.NotNull(await sync.LastUpdateAsync(CancellationToken.None));

        // One line is newer than the stored rows and the other is dated before them; the count
        // rises by only one because the backdated line is not kept.
        stub.AddLine("signatures.csv", "newer.example,domain,Stalkerware,server,2026-12-01T00:00:00.0000000Z");
        stub.AddLine("signatures.csv", "backdated.example,domain,Old,server,2026-10-01T00:00:00.0000000Z");
        Assert.Equal(4, await sync.UpdateAsync(CancellationToken.None));
        Assert.NotNull(await store.LookupAsync("newer.example", "domain", CancellationToken.None));
        Assert.Null(await store.LookupAsync("backdated.example", "domain", CancellationToken.None));
    }
}
