namespace WelteRa.Agent;

using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

internal sealed record EnrollRequest(string Code, string Name, string Hostname, string Version);
internal sealed record RegisteredAgent(string Id, string Name);

internal static class Enrollment
{
    /// <summary>
    /// The enroll verb: enroll &lt;servidor&gt; &lt;código&gt; [nombre]. Returns the exit code.
    /// </summary>
    public static async Task<int> RunAsync(string[] args)
    {
        if (args.Length is < 2 or > 3)
        {
            Console.Error.WriteLine("Uso: WelteRa.Agent.exe enroll <servidor> <código> [nombre]");
            return 1;
        }
        try
        {
            var configuration = await RegisterAsync(args[0], args.Length > 2 ? args[2] : Environment.MachineName, args[1].ToUpperInvariant());
            configuration.Save();
            Console.WriteLine($"Agente '{configuration.AgentName}' vinculado a {configuration.ServerUrl}.");
            return 0;
        }
        catch (Exception error)
        {
            Console.Error.WriteLine(error.Message);
            return 1;
        }
    }

    /// <summary>
    /// Exchanges a one-time code for an agent identity and token, returning a configuration that
    /// has not yet been saved.
    /// </summary>
    public static async Task<AgentConfiguration> RegisterAsync(string server, string name, string code)
    {
        using var client = new HttpClient { BaseAddress = AgentConfiguration.CheckServer(server), Timeout = TimeSpan.FromSeconds(30) };
        using var response = await client.PostAsJsonAsync("/api/agent/enroll", new EnrollRequest(
            code.Trim(), name.Trim(), Environment.MachineName, Program.AgentVersion));
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(response.StatusCode == HttpStatusCode.Unauthorized
                ? "El código venció, ya fue usado o pertenece a un Bridge. Generá uno nuevo para este agente."
                : $"B-Print rechazó la vinculación ({(int)response.StatusCode}): {body}");
        var payload = JsonSerializer.Deserialize<RegisterResponse>(body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                      ?? throw new InvalidOperationException("Respuesta inválida.");
        return AgentConfiguration.Create(server, payload.Agent, payload.Token);
    }
}
