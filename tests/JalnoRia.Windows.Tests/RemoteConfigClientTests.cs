/*
 * Checks that RemoteConfigClient returns a response body as it is and throws HttpRequestException,
 * carrying the status code, when the server answers 404.
 */
using System.Net;
using System.Net.Sockets;
using JalnoRia.Windows.Services;

namespace JalnoRia.Windows.Tests;

public sealed class RemoteConfigClientTests
{
    [Fact]
    public async Task DownloadAsyncReturnsBodyAndThrowsOnNotFound()
    {
        // Binding to port 0 makes the OS choose a free port; stopping the listener releases it for
        // the test server.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var prefix = $"http://127.0.0.1:{port}/";
        using var server = new LoopbackServer(prefix, (_, path, _) =>
            path == "/config.json" ? (200, """{"log":{"level":"info"}}""") : (404, ""));
        var client = new RemoteConfigClient();

        Assert.Equal("""{"log":{"level":"info"}}""", await client.DownloadAsync(prefix + "config.json", CancellationToken.None));
        // The 404 surfaces as an exception with its StatusCode set, not as an empty string.
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => client.DownloadAsync(prefix + "missing.json", CancellationToken.None));
        Assert.Equal(HttpStatusCode.NotFound, error.StatusCode);
    }
}
