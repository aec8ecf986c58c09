using Microsoft.AspNetCore.Builder;
using CyveRel.Stubs;

namespace CyveRel.Tests;

/// <summary>
/// The stand-in server, started in-process on a free loopback port over a private copy of
/// stubs/data, so a test may add lines to its data files.
/// </summary>
public sealed class Stub : IAsyncDisposable
{
    private readonly WebApplication _app;

    public string DataDir { get; }
    public string Url => _app.Urls.First();

    private Stub(WebApplication app, string dataDir) { _app = app; DataDir = dataDir; }

    public static async Task<Stub> StartAsync()
    {
        var dataDir = Temp.Dir();
        var source = Path.Combine(AppContext.BaseDirectory, "data");
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(dataDir, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        var app = StubServer.Create(dataDir, "http://127.0.0.1:0");
        await app.StartAsync();
        return new Stub(app, dataDir);
    }

    /// <summary>A loopback address where nothing listens, for a server that cannot be reached.</summary>
    public static string ClosedUrl()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}";
    }

    public void AddLine(string dataFile, string line) =>
        File.AppendAllText(Path.Combine(DataDir, dataFile), line + "\n");

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
