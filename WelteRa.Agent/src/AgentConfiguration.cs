namespace WelteRa.Agent;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

internal sealed record AgentConfiguration(
    string ServerUrl,
    string AgentId,
    string AgentName,
    string ProtectedToken)
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    [JsonIgnore]
    public Uri ServerUri => CheckServer(ServerUrl);

    /// <summary>
    /// Only readable on the same machine that protected it, because of LocalMachine scope.
    /// </summary>
    [JsonIgnore]
    public string Token
        => Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(ProtectedToken), null, DataProtectionScope.LocalMachine));

    /// <summary>
    /// Plain HTTP is accepted only for loopback hosts such as localhost or 127.0.0.1.
    /// </summary>
    public static Uri CheckServer(string server)
    {
        var uri = new Uri(server.TrimEnd('/'));
        if (uri.Scheme != Uri.UriSchemeHttps && !uri.IsLoopback) throw new InvalidOperationException("La dirección debe usar HTTPS.");
        return uri;
    }

    public static AgentConfiguration Load()
        => JsonSerializer.Deserialize<AgentConfiguration>(File.ReadAllText(AgentPaths.ConfigPath), JsonOptions)
           ?? throw new InvalidOperationException("Configuración inválida.");

    public static AgentConfiguration Create(string server, RegisteredAgent agent, string token)
        => new(server.TrimEnd('/'), agent.Id, agent.Name,
            Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.LocalMachine)));

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(AgentPaths.ConfigPath)!);
        // Written beside and moved over the old file, so a reader never sees half a file.
        var temporary = AgentPaths.ConfigPath + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(this, JsonOptions), Encoding.UTF8);
        File.Move(temporary, AgentPaths.ConfigPath, true);
    }
}

internal static class AgentPaths
{
    public static string ConfigPath => Environment.GetEnvironmentVariable("WELTERA_AGENT_CONFIG")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WelteRa", "agent.json");
}
