/*
 * Downloads a config as raw text from the given URL, bypassing any system proxy and giving up
 * after 20 seconds; a non-success status throws HttpRequestException before the body is read.
 */
namespace JalnoRia.Windows.Services;

public sealed class RemoteConfigClient
{
    private readonly HttpClient _httpClient;

    public RemoteConfigClient()
    {
        _httpClient = new HttpClient(new HttpClientHandler
        {
            UseProxy = false
        });
        _httpClient.Timeout = TimeSpan.FromSeconds(20);
    }

    public async Task<string> DownloadAsync(string url, CancellationToken cancellationToken)
    {
        using var response = await _httpClient.GetAsync(url, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync(cancellationToken);
    }
}
