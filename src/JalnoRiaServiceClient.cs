/*
 * Wraps the local service's HTTP API for validating a config, starting, stopping and reading
 * status. Each call sends its request relative to a fixed loopback base address. It then passes
 * the response through EnsureSuccessAsync, which turns a non-success status into an
 * InvalidOperationException, before deserializing the JSON body. A body that deserializes to null
 * is replaced by a default object instead of being returned as null.
 */
using System.Net.Http.Json;
using System.Text.Json;
using JalnoRia.Windows.Models;

namespace JalnoRia.Windows.Services;

public sealed class JalnoRiaServiceClient
{
    /// <summary>
    /// One client per instance is reused for every call. The 60-second timeout applies to each
    /// request alongside the caller's token.
    /// </summary>
    private readonly HttpClient _httpClient = new()
    {
        BaseAddress = new Uri("http://127.0.0.1:18080/jalnoria/"),
        Timeout = TimeSpan.FromSeconds(60)
    };

    public async Task<ProfileValidationResponse> ValidateAsync(string configJson, CancellationToken cancellationToken)
    {
        using var response = await _httpClient.PostAsJsonAsync(
            "validate",
            new ServiceStartRequest { ConfigJson = configJson },
            cancellationToken);

        await EnsureSuccessAsync(response, cancellationToken);
        // Null here only comes from a JSON null body. The substitute carries an error, so callers
        // see a failed validation instead of an empty result.
        return await response.Content.ReadFromJsonAsync<ProfileValidationResponse>(cancellationToken)
               ?? new ProfileValidationResponse { Errors = ["Service returned an empty validation response."] };
    }

    public async Task<ServiceStatus> StartAsync(string configJson, CancellationToken cancellationToken)
    {
        using var response = await _httpClient.PostAsJsonAsync(
            "start",
            new ServiceStartRequest { ConfigJson = configJson },
            cancellationToken);

        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ServiceStatus>(cancellationToken)
               ?? new ServiceStatus();
    }

    public async Task<ServiceStatus> StopAsync(CancellationToken cancellationToken)
    {
        using var response = await _httpClient.PostAsync("stop", null, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ServiceStatus>(cancellationToken)
               ?? new ServiceStatus();
    }

    public async Task<ServiceStatus> GetStatusAsync(CancellationToken cancellationToken)
    {
        using var response = await _httpClient.GetAsync("status", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ServiceStatus>(cancellationToken)
               ?? new ServiceStatus();
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!string.IsNullOrWhiteSpace(body))
        {
            // Only JsonException is swallowed. The InvalidOperationException thrown inside the try
            // passes through the catch, so a readable error field takes precedence over the
            // generic messages below.
            try
            {
                var error = JsonSerializer.Deserialize<ServiceErrorResponse>(body, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

                if (!string.IsNullOrWhiteSpace(error?.Error))
                {
                    throw new InvalidOperationException(error.Error);
                }
            }
            catch (JsonException)
            {
            }
        }

        // Reached when the body is blank, is not JSON, or is JSON without a non-blank error field.
        // For example, an empty 503 response gives "Service returned 503 Service Unavailable."
        throw new InvalidOperationException(string.IsNullOrWhiteSpace(body)
            ? $"Service returned {(int)response.StatusCode} {response.ReasonPhrase}."
            : $"Service returned {(int)response.StatusCode} with an unreadable error response.");
    }
}
