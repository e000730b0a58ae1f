/*
 * Wraps the bridge's authenticated calls to the server: a heartbeat that returns the printers
 * assigned to this bridge, and an upload that posts one captured print job. A single HttpClient is
 * built once from the configuration, with its base address and bearer token, kept for the
 * instance's lifetime and released by Dispose.
 */
namespace WelteRa.Bridge;

using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using WelteRa.Shared.Contracts;

internal sealed class BridgeApiClient : IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly HttpClient _client;

    public BridgeApiClient(BridgeConfiguration configuration)
    {
        // Reading ServerUri throws for an address that is neither HTTPS nor loopback, so a bad
        // configuration stops construction here.
        _client = new HttpClient
        {
            BaseAddress = configuration.ServerUri,
            Timeout = TimeSpan.FromSeconds(45)
        };
        // Reading Token decrypts the stored secret at this point, so construction fails if the
        // configuration was protected on another computer.
        _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", configuration.Token);
    }

    public async Task<BridgePrinter[]> HeartbeatAsync(string? lastError, CancellationToken token)
    {
        using var response = await _client.PostAsJsonAsync("/api/bridge/heartbeat", new HeartbeatRequest(
            "0.1.0",
            Environment.MachineName,
            lastError), token);
        response.EnsureSuccessStatusCode();
        var payload = await response.Content.ReadFromJsonAsync<HeartbeatResponse>(JsonOptions, token);
        // A missing body or a null printer list gives an empty array rather than null.
        return payload?.Printers ?? [];
    }

    public async Task UploadAsync(BridgePrinter printer, byte[] payload, CancellationToken token)
    {
        // Only PDF mode, in any letter case, is labeled as PDF; every other capture mode is sent
        // as opaque bytes.
        var mime = printer.CaptureMode.Equals("PDF", StringComparison.OrdinalIgnoreCase) ? "application/pdf" : "application/octet-stream";
        using var response = await _client.PostAsJsonAsync($"/api/bridge/printers/{printer.Id}/jobs", new UploadJobRequest(
            $"{printer.ServerQueueName} {DateTime.Now:yyyy-MM-dd HH-mm-ss}",
            mime,
            Convert.ToBase64String(payload),
            1), token);
        // The body is read before the status check so that the rejection message can carry the
        // server's explanation.
        var body = await response.Content.ReadAsStringAsync(token);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"El servidor rechazó el trabajo ({(int)response.StatusCode}): {body}");
        }
    }

    public void Dispose() => _client.Dispose();
}
