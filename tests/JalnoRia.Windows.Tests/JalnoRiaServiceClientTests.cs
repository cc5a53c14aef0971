using System.Text.Json;
using JalnoRia.Windows.Services;

namespace JalnoRia.Windows.Tests;

/// <summary>
/// Listens on 127.0.0.1:18080/jalnoria/, the address the client names; its tests run one at a time.
/// </summary>
public sealed class JalnoRiaServiceClientTests
{
    private const string Prefix = "http://127.0.0.1:18080/jalnoria/";
    /// <summary>
    /// xUnit builds a new test class instance per test, so each test gets its own client.
    /// </summary>
    private readonly JalnoRiaServiceClient _client = new();

    [Fact]
    public async Task ValidateStartStopAndStatusRoundTrip()
    {
        // Shared with the handler, so the test can check call order after the server has answered.
        var requests = new List<string>();
        var running = false;
        using var server = new LoopbackServer(Prefix, (method, path, body) =>
        {
            requests.Add($"{method} {path}");
            switch (path)
            {
                case "/jalnoria/validate":
                    // Echoing the sent "configJson" back as the only error proves the client posts
                    // the config under that property name.
                    return (200, JsonSerializer.Serialize(new { errors = new[] { JsonDocument.Parse(body).RootElement.GetProperty("configJson").GetString() } }));
                case "/jalnoria/start":
                    running = true;
                    break;
                case "/jalnoria/stop":
                    running = false;
                    break;
            }

            // Start and stop fall through to here as well, so every call except validate gets the
            // status body built from the current running flag.
            return (200, $$"""{"isRunning":{{(running ? "true" : "false")}},"version":"1.2.0"}""");
        });

        var validation = await _client.ValidateAsync("{\"log\":{}}", CancellationToken.None);
        var started = await _client.StartAsync("{}", CancellationToken.None);
        var status = await _client.GetStatusAsync(CancellationToken.None);
        var stopped = await _client.StopAsync(CancellationToken.None);

        Assert.Equal(["{\"log\":{}}"], validation.Errors);
        Assert.True(started.IsRunning);
        Assert.True(status.IsRunning);
        Assert.Equal("1.2.0", status.Version);
        Assert.False(stopped.IsRunning);
        // Only status uses GET; the three calls that change or check state use POST.
        Assert.Equal(["POST /jalnoria/validate", "POST /jalnoria/start", "GET /jalnoria/status", "POST /jalnoria/stop"], requests);
    }

    [Fact]
    public async Task FailuresSurfaceAsInvalidOperationException()
    {
        // The three bodies cover three cases: a JSON error message, a body that is not JSON, and
        // an empty body.
        using var server = new LoopbackServer(Prefix, (_, path, _) => path switch
        {
            "/jalnoria/start" => (400, """{"error":"Config root must be a JSON object."}"""),
            "/jalnoria/stop" => (502, "not json"),
            _ => (500, "")
        });

        var start = await Assert.ThrowsAsync<InvalidOperationException>(() => _client.StartAsync("[]", CancellationToken.None));
        var stop = await Assert.ThrowsAsync<InvalidOperationException>(() => _client.StopAsync(CancellationToken.None));
        var validate = await Assert.ThrowsAsync<InvalidOperationException>(() => _client.ValidateAsync("{}", CancellationToken.None));
        var status = await Assert.ThrowsAsync<InvalidOperationException>(() => _client.GetStatusAsync(CancellationToken.None));

        Assert.Equal("Config root must be a JSON object.", start.Message);
        Assert.Equal("Service returned 502 with an unreadable error response.", stop.Message);
        // An empty 500 body produces the reason phrase, not the "unreadable" text that the
        // non-JSON 502 body gets.
        Assert.Equal("Service returned 500 Internal Server Error.", validate.Message);
        Assert.Equal("Service returned 500 Internal Server Error.", status.Message);
    }
}
