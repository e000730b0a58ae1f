namespace WelteRa.Agent;

using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

/// <summary>
/// Wraps the agent's HTTP calls to the server with one HttpClient that carries the bearer token on
/// every request.
/// </summary>
internal sealed class AgentApiClient : IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly HttpClient _client;

    public AgentApiClient(AgentConfiguration configuration)
    {
        _client = new HttpClient { BaseAddress = configuration.ServerUri, Timeout = TimeSpan.FromSeconds(45) };
        _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", configuration.Token);
    }

    public async Task HeartbeatAsync(CancellationToken token)
    {
        using var response = await _client.PostAsJsonAsync("/api/agent/heartbeat", new HeartbeatRequest(Program.AgentVersion, Environment.MachineName), token);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// The next queued job, leased to this agent, or null when there is none.
    /// </summary>
    public async Task<ClaimedJob?> ClaimAsync(CancellationToken token)
    {
        using var response = await _client.PostAsync("/api/agent/jobs/claim", null, token);
        response.EnsureSuccessStatusCode();
        if (response.StatusCode == HttpStatusCode.NoContent) return null;
        return await response.Content.ReadFromJsonAsync<ClaimedJob>(JsonOptions, token);
    }

    public async Task ReportAsync(string jobId, JobStatusRequest status, CancellationToken token)
    {
        using var response = await _client.PostAsJsonAsync($"/api/agent/jobs/{jobId}/status", status, token);
        response.EnsureSuccessStatusCode();
    }

    public void Dispose() => _client.Dispose();
}
