/*
 * Forwards each request to a real HttpClientHandler after counting it, so tests still get real
 * responses.
 */
namespace CyveRel.Tests;

/// <summary>Counts the requests an HttpClient sends.</summary>
public sealed class CountingHandler() : DelegatingHandler(new HttpClientHandler())
{
    public int Count;

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // Atomic, since requests may run concurrently.
        Interlocked.Increment(ref Count);
        return base.SendAsync(request, ct);
    }
}
