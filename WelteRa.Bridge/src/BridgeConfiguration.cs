/*
 * Holds the bridge's persisted settings and the file path they are stored in. Create builds a
 * record from an enrollment result and encrypts the token with Windows DPAPI in machine scope;
 * Save writes the record as indented JSON, and Load reads it back. ServerUri and Token are
 * recomputed on each access and left out of the JSON, so the file stores only the URL and the
 * encrypted token.
 */
namespace WelteRa.Bridge;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using WelteRa.Shared.Contracts;

internal sealed record BridgeConfiguration(
    string ServerUrl,
    string BridgeId,
    string BridgeName,
    string Location,
    string ProtectedToken)
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    [JsonIgnore]
    public Uri ServerUri
    {
        get
        {
            var uri = new Uri(ServerUrl);
            // Plain HTTP is accepted only for loopback hosts such as localhost, and this check
            // repeats on every access.
            if (uri.Scheme != Uri.UriSchemeHttps && !uri.IsLoopback) throw new InvalidOperationException("La dirección debe usar HTTPS.");
            return uri;
        }
    }

    /// <summary>
    /// Machine scope lets any account on this computer decrypt the token, but the stored value
    /// cannot be decrypted on another computer.
    /// </summary>
    [JsonIgnore]
    public string Token
        => Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(ProtectedToken), null, DataProtectionScope.LocalMachine));

    public static BridgeConfiguration Load()
        => JsonSerializer.Deserialize<BridgeConfiguration>(File.ReadAllText(BridgePaths.ConfigPath), JsonOptions)
           ?? throw new InvalidOperationException("Configuración inválida.");

    public static BridgeConfiguration Create(string server, RegisteredBridge bridge, string token)
        => new(server.TrimEnd('/'), bridge.Id, bridge.Name, bridge.Location,
            Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.LocalMachine)));

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(BridgePaths.ConfigPath)!);
        var temporary = BridgePaths.ConfigPath + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(this, JsonOptions), Encoding.UTF8);
        // Writing to a temporary file and then moving it over the target keeps readers from seeing
        // a half-written file.
        File.Move(temporary, BridgePaths.ConfigPath, true);
    }
}

internal static class BridgePaths
{
    /// <summary>
    /// The environment variable, when set, replaces the default path under the common application
    /// data folder.
    /// </summary>
    public static string ConfigPath => Environment.GetEnvironmentVariable("WELTERA_BRIDGE_CONFIG")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WelteRa", "bridge.json");
}
