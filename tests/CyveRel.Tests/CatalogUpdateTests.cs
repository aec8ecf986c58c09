/*
 * Runs the hosts, ThreatFox and MalwareBazaar feeds against the local stub server and checks what
 * lands in a fresh signature store, which feeds are skipped, and that last_update is still
 * written.
 */
using Microsoft.Extensions.Logging.Abstractions;
using CyveRel.Core;
using CyveRel.Data;
using CyveRel.Reputation;

namespace CyveRel.Tests;

/// <summary>Job 3: the known-bad catalog filled from the feeds, as App joins SignatureUpdater.</summary>
public class CatalogUpdateTests
{
    /// <summary>
    /// Points every feed at the stub; the key must be non-empty because the stub answers the
    /// ThreatFox and MalwareBazaar routes with 401 when the Auth-Key header is missing.
    /// </summary>
    private static FeedOptions Options(Stub stub) => new()
    {
        AbuseChAuthKey = "test-key",
        HostsUrl = stub.Url + "/feeds/hosts",
        ThreatFoxUrl = stub.Url + "/feeds/threatfox/recent",
        ThreatFoxFullUrl = stub.Url + "/feeds/threatfox/full",
        MalwareBazaarUrl = stub.Url + "/feeds/malwarebazaar/recent",
        MalwareBazaarFullUrl = stub.Url + "/feeds/malwarebazaar/full",
    };

    private static SignatureUpdater Updater(FeedOptions options, ISignatureStore store)
    {
        var http = new HttpClient();
        // The array order is the order in which SignatureUpdater visits the feeds.
        IThreatFeed[] feeds =
        [
            new HostsListFeed(http, options, NullLogger<HostsListFeed>.Instance),
            new ThreatFoxFeed(http, options, NullLogger<ThreatFoxFeed>.Instance),
            new MalwareBazaarFeed(http, options, NullLogger<MalwareBazaarFeed>.Instance),
        ];
        return new SignatureUpdater(feeds, store, options, NullLogger<SignatureUpdater>.Instance);
    }

    [Fact]
    public async Task FeedsFillTheCatalogAndWriteLastUpdate()
    {
        await using var stub = await Stub.StartAsync();
        var store = new SignatureStore(Temp.Db());
        // FullDumps switches the ThreatFox and MalwareBazaar feeds to their full URLs, which the
        // stub serves as a zip of the same CSV rather than as plain text.
        var data = new FeedDataUpdater(Updater(Options(stub) with { FullDumps = true }, store), store);

        // hosts: 3 domains (localhost skipped); ThreatFox: domain, ip, sha256, md5 (url skipped); MalwareBazaar: 2.
        Assert.Equal(9, await data.UpdateAsync(CancellationToken.None));
        Assert.NotNull(await data.LastUpdateAsync(CancellationToken.None));

        async Task<(string?, string)?> Find(string indicator, string type) =>
            await store.LookupAsync(indicator, type, CancellationToken.None) is { } s ? (s.Family, s.Source) : null;
        // The ThreatFox ip:port row is found by its bare address because the feed drops the port;
        // Source is the feed name the updater passed to UpsertAsync.
        Assert.Equal(("RedLine Stealer", "threatfox"), await Find("c2.stealer-example.com", "domain"));
        Assert.Equal(("Agent Tesla", "threatfox"), await Find("198.51.100.23", "ip"));
        Assert.Equal(("AsyncRAT", "malwarebazaar"), await Find(Temp.Sha256("bazaar-sample-1"), "sha256"));
        Assert.Equal((null, "malwarebazaar"), await Find(Temp.Sha256("bazaar-sample-2"), "sha256"));
        Assert.Equal((null, "hosts"), await Find("ads.tracker-example.com", "domain"));
    }

    [Fact]
    public async Task SwitchedOffRefusedAndFailingFeedsAreSkippedWhileTheOthersLand()
    {
        await using var stub = await Stub.StartAsync();
        var options = Options(stub);

        var switchedOff = new SignatureStore(Temp.Db());
        // With ThreatFox switched off, the expected 5 is the 3 hosts entries plus the 2
        // MalwareBazaar entries.
        Assert.Equal(5, await Updater(options with { UseThreatFox = false }, switchedOff).UpdateAsync(CancellationToken.None));
        Assert.Null(await switchedOff.LookupAsync("c2.stealer-example.com", "domain", CancellationToken.None));

        var refused = new SignatureStore(Temp.Db());
        // Without a key the stub refuses both ThreatFox and MalwareBazaar; each failure is logged
        // and skipped, and only the 3 hosts entries remain.
        Assert.Equal(3, await Updater(options with { AbuseChAuthKey = null }, refused).UpdateAsync(CancellationToken.None));

        var failing = new SignatureStore(Temp.Db());
        var unreachable = options with { ThreatFoxUrl = Stub.ClosedUrl() + "/feeds/threatfox/recent" };
        // An unreachable ThreatFox loses only its own 4 entries, and last_update is written anyway
        // because it is set after the feed loop, whether or not a feed failed.
        Assert.Equal(5, await Updater(unreachable, failing).UpdateAsync(CancellationToken.None));
        Assert.NotNull(await failing.GetMetaAsync("last_update", CancellationToken.None));
    }
}
