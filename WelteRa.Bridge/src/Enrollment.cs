/*
 * Registers a new bridge with the server using an enrollment code and turns the reply into a
 * configuration. RegisterAsync checks the address and posts the trimmed code, name and location
 * together with the machine name. On success it passes the returned bridge and token to
 * BridgeConfiguration.Create and returns the result without saving it.
 */
namespace WelteRa.Bridge;

using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

internal sealed record EnrollRequest(string Code, string Name, string Location, string Hostname, string Version);
internal sealed record RegisteredBridge(string Id, string Name, string Location);
internal sealed record RegisterResponse(RegisteredBridge Bridge, string Token);

internal static class Enrollment
{
    public static async Task<BridgeConfiguration> RegisterAsync(string server, string name, string location, string code)
    {
        var uri = new Uri(server.TrimEnd('/'));
        // This is the same rule as ServerUri: HTTPS, or plain HTTP only to a loopback host.
        if (uri.Scheme != Uri.UriSchemeHttps && !uri.IsLoopback) throw new InvalidOperationException("La dirección debe usar HTTPS.");
        using var client = new HttpClient { BaseAddress = uri, Timeout = TimeSpan.FromSeconds(30) };
        using var response = await client.PostAsJsonAsync("/api/bridge/enroll", new EnrollRequest(
            code.Trim(), name.Trim(), location.Trim(), Environment.MachineName, "0.1.0"));
        // The body is read before the status check so that a failure message can include it.
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(response.StatusCode == HttpStatusCode.Unauthorized
                ? "El código venció, ya fue usado o pertenece a un agente. Generá uno nuevo en Servidores."
                : $"B-Print rechazó la vinculación ({(int)response.StatusCode}): {body}");
        // Names are matched case-insensitively, and a null result from the JSON throws instead of
        // returning.
        var payload = JsonSerializer.Deserialize<RegisterResponse>(body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                      ?? throw new InvalidOperationException("Respuesta inválida.");
        return BridgeConfiguration.Create(server, payload.Bridge, payload.Token);
    }
}
