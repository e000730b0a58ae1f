namespace WelteRa.Tests;

using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;

/// <summary>
/// Starts the print-server stand-in on a free loopback port and points the programs' settings and
/// the Windows stand-ins at a new temporary folder.
/// </summary>
public sealed class StandIns : IDisposable
{
    private readonly Process _server;

    /// <summary>
    /// A Guid in the folder name keeps each fixture's folder apart from the others.
    /// </summary>
    public string Root { get; } = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "weltera-" + Guid.NewGuid().ToString("N"))).FullName;
    public string Spooler => Path.Combine(Root, "winspool");
    /// <summary>
    /// The port is picked once, when the fixture is built, and handed to the server through --urls.
    /// </summary>
    public string Url { get; } = $"http://127.0.0.1:{FreePort()}";
    public HttpClient Http { get; } = new();

    public StandIns()
    {
        Directory.CreateDirectory(Spooler);
        // Environment variables are process-wide. The code under test in this process sees them,
        // and so does the server started below, because it inherits them.
        Environment.SetEnvironmentVariable("WINSPOOL_DIR", Spooler);
        Environment.SetEnvironmentVariable("SC_DIR", Path.Combine(Root, "services"));
        Environment.SetEnvironmentVariable("WELTERA_BRIDGE_CONFIG", Path.Combine(Root, "bridge.json"));
        Environment.SetEnvironmentVariable("WELTERA_AGENT_CONFIG", Path.Combine(Root, "agent.json"));
        // tests/bin/<configuration>/net48 → the stand-in's build of the same configuration.
        var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
        // For example, with the tests built to tests/bin/Debug/net48, four Parent steps reach the
        // folder that holds tests, giving stubs/print-server/bin/Debug/net10.0/PrintServer.dll.
        var server = Path.Combine(output.Parent!.Parent!.Parent!.Parent!.FullName, "stubs/print-server/bin", output.Parent.Name, "net10.0/PrintServer.dll");
        _server = Process.Start(new ProcessStartInfo("dotnet", $"\"{server}\" --urls {Url}") { UseShellExecute = false, RedirectStandardOutput = true })!;
        // Reading the redirected output keeps the server from stalling on a full pipe.
        _server.BeginOutputReadLine();
        // Connection errors thrown while the server is still starting count as not yet in Until.
        Until(() => Http.GetAsync(Url + "/admin/state").Result.IsSuccessStatusCode);
    }

    public static int FreePort()
    {
        // Port 0 lets the system choose a free port. The listener is stopped at once, so the port
        // is only known to be free at that moment.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Waits up to a minute for the condition; an exception counts as not yet.
    /// </summary>
    public static void Until(Func<bool> done)
    {
        // The condition is checked every 250 ms until a minute has passed.
        for (var stop = DateTime.UtcNow.AddMinutes(1); ; Thread.Sleep(250))
        {
            try { if (done()) return; }
            catch when (DateTime.UtcNow < stop) { }
            if (DateTime.UtcNow > stop) throw new TimeoutException("La condición no se cumplió en un minuto.");
        }
    }

    public async Task<JsonElement> PostAsync(string path, object? body = null)
    {
        using var response = await Http.PostAsJsonAsync(Url + path, body);
        response.EnsureSuccessStatusCode();
        // The parsed root element is returned so callers can look up properties, as CodeAsync does
        // with code.
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    public async Task<string> CodeAsync(string kind) => (await PostAsync("/admin/codes", new { kind })).GetProperty("code").GetString()!;

    public JsonElement State() => JsonDocument.Parse(Http.GetStringAsync(Url + "/admin/state").Result).RootElement;

    public void Dispose()
    {
        _server.Kill();
        // The recursive delete removes the spooler, service and config files written during the
        // tests.
        Directory.Delete(Root, true);
    }
}

[CollectionDefinition("stand-ins")]
public sealed class StandInsCollection : ICollectionFixture<StandIns>;
