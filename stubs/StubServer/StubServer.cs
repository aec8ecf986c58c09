// STAND-IN, not the real servers. One small server that replaces, for tests and local runs, every
// outside server CyveRel calls: its own reputation server (ReputationOptions.BaseUrl = {server}/v1),
// VirusTotal's v3 API (VtOptions.BaseUrl = {server}/vt) and the public feeds (FeedOptions: hosts
// list, ThreatFox and MalwareBazaar CSV exports under {server}/feeds). Every answer is computed on
// each request from the data files in its data folder.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace CyveRel.Stubs;

public static class StubServer
{
    public static WebApplication Create(string dataDir, string url)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        string Data(string name) => Path.Combine(dataDir, name);

        // --- public feeds ---
        app.MapGet("/feeds/hosts", () => Results.Text(File.ReadAllText(Data("hosts.txt"))));
        app.MapGet("/feeds/{feed}/{kind}", (string feed, string kind, HttpRequest req) =>
        {
            var file = feed is "threatfox" or "malwarebazaar" ? feed + ".csv" : null;
            if (file is null || kind is not ("recent" or "full")) return Results.NotFound();
            if (string.IsNullOrEmpty(req.Headers["Auth-Key"])) return Results.Unauthorized();
            var csv = File.ReadAllBytes(Data(file));
            return kind == "recent"
                ? Results.Bytes(csv, "text/csv")
                : Results.Bytes(Zip([(file, csv)]), "application/zip");
        });

        // --- reputation server ---
        app.MapPost("/v1/reputation/files", (JsonElement body) =>
        {
            var bad = Rows(Data("signatures.csv")).Where(r => r[1] == "sha256")
                .ToDictionary(r => r[0], StringComparer.OrdinalIgnoreCase);
            var results = body.GetProperty("items").EnumerateArray().Select(i => i.GetProperty("sha256").GetString()!)
                .Select(sha => bad.TryGetValue(sha, out var r)
                    ? new { sha256 = sha, verdict = "known_bad", family = Empty(r[2]), source = r[3], prevalence = (string?)"rare" }
                    : new { sha256 = sha, verdict = "unknown", family = (string?)null, source = "server", prevalence = (string?)null });
            return Results.Json(new { results });
        });
        app.MapGet("/v1/signatures/export", (int? limit, string? since) => Results.Json(new
        {
            items = Rows(Data("signatures.csv"))
                .Where(r => since is null || string.CompareOrdinal(r[4], since) > 0)
                .OrderBy(r => r[4], StringComparer.Ordinal)
                .Take(limit ?? int.MaxValue)
                .Select(r => new { indicator = r[0], indType = r[1], family = Empty(r[2]), source = r[3], addedAt = r[4] })
        }));
        app.MapGet("/v1/version", (HttpRequest req) =>
        {
            var lines = File.ReadAllLines(Data("version.txt"));
            var sha256 = Convert.ToHexString(SHA256.HashData(Package(Data("package")))).ToLowerInvariant();
            return Results.Json(new
            {
                version = lines[0].Trim(),
                url = $"{req.Scheme}://{req.Host}/v1/package.zip",
                sha256,
                notes = string.Join("\n", lines.Skip(1)),
            });
        });
        app.MapGet("/v1/package.zip", () => Results.Bytes(Package(Data("package")), "application/zip"));

        // --- VirusTotal v3 ---
        app.MapGet("/vt/files/{sha256}", (string sha256, HttpRequest req) =>
        {
            if (string.IsNullOrEmpty(req.Headers["x-apikey"])) return Results.Unauthorized();
            var row = Rows(Data("virustotal.csv")).FirstOrDefault(r => r[0].Equals(sha256, StringComparison.OrdinalIgnoreCase));
            if (row is null) return Results.NotFound();
            return Results.Json(new
            {
                data = new
                {
                    id = row[0],
                    attributes = new
                    {
                        last_analysis_stats = new { malicious = int.Parse(row[1]) },
                        popular_threat_classification = new { suggested_threat_label = row[2] },
                    },
                },
            });
        });

        return app;
    }

    /// <summary>Comma-separated rows of a data file; blank lines and "#" comments are skipped.</summary>
    private static IEnumerable<string[]> Rows(string path) =>
        File.ReadLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && l[0] != '#')
            .Select(l => l.Split(',').Select(f => f.Trim()).ToArray());

    private static string? Empty(string value) => value.Length == 0 ? null : value;

    /// <summary>The update package: every file of the folder, in name order, zipped.</summary>
    private static byte[] Package(string dir) =>
        Zip(Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal)
            .Select(f => (Path.GetRelativePath(dir, f).Replace('\\', '/'), File.ReadAllBytes(f))));

    private static byte[] Zip(IEnumerable<(string Name, byte[] Content)> files)
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (name, content) in files)
            {
                // A fixed entry time keeps the zip, and so its sha256, the same on every request.
                var entry = zip.CreateEntry(name);
                entry.LastWriteTime = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
                using var s = entry.Open();
                s.Write(content);
            }
        }
        return ms.ToArray();
    }
}
