using System;
using System.Configuration;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace IxdeTec;

/// <summary>
/// The detector service at the ApiBaseUrl setting. An answer whose status is not success throws.
/// </summary>
public sealed class DetectorApi
{
    private readonly HttpClient client = new() { BaseAddress = new Uri(ConfigurationManager.AppSettings["ApiBaseUrl"]) };

    public async Task<DetectorVersionResponse> GetVersionAsync()
    {
        return (await client.GetFromJsonAsync<DetectorVersionResponse>("api/detector/version"))!;
    }

    public async Task<ScanResponse> SendScanAsync(PcHardwareInfo info)
    {
        using var response = await client.PostAsJsonAsync("api/scans", info);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<ScanResponse>())!;
    }
}
