/*
 * Checks the reputation clients against the stub server: the remote server client with a fallback
 * to a catalog-plus-VirusTotal client, and the VirusTotal lookup budget.
 */
using Microsoft.Extensions.Logging.Abstractions;
using CyveRel.Core;
using CyveRel.Data;
using CyveRel.Reputation;

namespace CyveRel.Tests;

/// <summary>Job 9: file reputation from the server, the catalog and VirusTotal.</summary>
public class ReputationTests
{
    /// <summary>
    /// StableId reuses the hash, so each test artifact is unique per sample.
    /// </summary>
    private static Artifact File(string sha256) => new()
    {
        StableId = sha256, Category = "Run", Name = "f.exe", Location = "loc", TargetPath = @"C:\f.exe", Sha256 = sha256,
    };

    private static SignatureReputationClient Signatures(ISignatureStore store, HttpClient http, VtOptions vt) =>
        new(store, new LocalReputationClient(NullLogger<LocalReputationClient>.Instance),
            new VirusTotalClient(http, vt, NullLogger<VirusTotalClient>.Instance), vt,
            NullLogger<SignatureReputationClient>.Instance);

    [Fact]
    public async Task ServerVerdictsAndFallbackToTheCatalogWhenTheServerIsDown()
    {
        await using var stub = await Stub.StartAsync();
        var http = new HttpClient();
        var store = new SignatureStore(Temp.Db());
        await store.InitializeAsync(CancellationToken.None);
        var inCatalog = Temp.Sha256("catalog-sample");
        await store.UpsertAsync([new Signature(inCatalog, "sha256", "Remcos", "", "")], "threatfox", CancellationToken.None);
        // new VtOptions() leaves ApiKey empty, so VirusTotalClient.Enabled is false and VirusTotal
        // is off for this fallback.
        var fallback = Signatures(store, http, new VtOptions());

        var listed = File(Temp.Sha256("server-sample-1"));
        var other = File(Temp.Sha256("not-listed"));
        var remote = new RemoteReputationClient(http, new ReputationOptions { BaseUrl = stub.Url + "/v1" }, fallback,
            NullLogger<RemoteReputationClient>.Instance);
        await remote.EnrichAsync([listed, other], CancellationToken.None);
        // The stub takes this verdict from its own signatures.csv, so the family comes from the
        // server and not from the Remcos row in the local store.
        Assert.Equal(("known_bad", "FinSpy", "server"), (listed.Verdict, listed.Family, listed.MatchSource));
        Assert.Equal("unknown", other.Verdict);

        // An unreachable server forces the remote client onto its fallback; the catalog hit is
        // then expected with MatchSource "signatures", not with the feed name it was stored under.
        var offline = new RemoteReputationClient(http, new ReputationOptions { BaseUrl = Stub.ClosedUrl() + "/v1" }, fallback,
            NullLogger<RemoteReputationClient>.Instance);
        var known = File(inCatalog);
        await offline.EnrichAsync([known], CancellationToken.None);
        Assert.Equal(("known_bad", "Remcos", "signatures"), (known.Verdict, known.Family, known.MatchSource));
    }

    [Fact]
    public async Task VirusTotalMarksUnknownUnsignedFilesWithinTheBudget()
    {
        await using var stub = await Stub.StartAsync();
        var bad = Temp.Sha256("vt-test-bad");
        stub.AddLine("virustotal.csv", $"{bad},7,trojan.stealer/test");
        var counter = new CountingHandler();
        // A budget of 2 lets only the first two files be queried; the third must not cause a
        // request.
        var vt = new VtOptions { ApiKey = "test-key", BaseUrl = stub.Url + "/vt", MaxQueriesPerScan = 2 };
        var client = Signatures(new SignatureStore(Temp.Db()), new HttpClient(counter), vt);

        var files = new[] { File(bad), File(Temp.Sha256("vt-sample-2")), File(Temp.Sha256("never-asked")) };
        await client.EnrichAsync(files, CancellationToken.None);

        Assert.Equal(("known_bad", "trojan.stealer/test", "virustotal"), (files[0].Verdict, files[0].Family, files[0].MatchSource));
        Assert.Equal("unknown", files[1].Verdict);   // one engine is not enough
        // The counting handler sits only on the VirusTotal HttpClient, so 2 means exactly two
        // lookups.
        Assert.Equal(2, counter.Count);
    }
}
