using Microsoft.Extensions.Logging.Abstractions;
using CyveRel.Reputation;
using CyveRel.Windows;

namespace CyveRel.Tests;

/// <summary>Job 8: the version check and the self-update up to its unzip (the apply script is Windows-only).</summary>
// ScanTests moves LocalApplicationData through XDG_DATA_HOME, so the two never run at once.
[Collection("LocalApplicationData")]
public class UpdateTests
{
    [Fact]
    public async Task VersionIsReadAndOnlyAPackageWithTheDeclaredSha256IsUnpacked()
    {
        await using var stub = await Stub.StartAsync();
        var http = new HttpClient();
        var latest = await new VersionChecker(http, new ReputationOptions { BaseUrl = stub.Url + "/v1" },
            NullLogger<VersionChecker>.Instance).LatestAsync(CancellationToken.None);
        Assert.Equal("0.2.0", latest?.Version);

        var updater = new SelfUpdater(http, NullLogger<SelfUpdater>.Instance);
        var unpacked = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CyveRel", "update", "new");
        if (Directory.Exists(unpacked)) Directory.Delete(unpacked, recursive: true);

        Assert.False(await updater.TryApplyAsync(latest! with { Sha256 = new string('0', 64) }, CancellationToken.None));
        Assert.False(Directory.Exists(unpacked));

        await updater.TryApplyAsync(latest!, CancellationToken.None);
        Assert.True(File.Exists(Path.Combine(unpacked, "README.txt")));
    }
}
