namespace WelteRa.Tests;

using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using WelteRa.Bridge;
using WelteRa.Shared.Contracts;

/// <summary>
/// Every test in this collection gets the same StandIns instance, and xUnit runs a collection's
/// tests one after another, so the process-wide environment variables it sets are not shared by
/// parallel tests.
/// </summary>
[Collection("stand-ins")]
public sealed class BridgeTests(StandIns standIns)
{
    [Fact]
    public async Task LinkingSavesTheTokenProtectedAndRefusesUsedOrAgentCodes()
    {
        var code = await standIns.CodeAsync("bridge");
        var linked = await Enrollment.RegisterAsync(standIns.Url, "SERVER-1", "Depósito", code);
        linked.Save();

        // Load returns the same token, yet the config file's text does not contain it, so the
        // token is not stored in plain form.
        Assert.Equal(linked.Token, BridgeConfiguration.Load().Token);
        Assert.DoesNotContain(linked.Token, File.ReadAllText(BridgePaths.ConfigPath));
        // Both the code just consumed and a fresh code of kind agent must fail with the same
        // message.
        foreach (var refused in new[] { code, await standIns.CodeAsync("agent") })
        {
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Enrollment.RegisterAsync(standIns.Url, "SERVER-2", "", refused));
            Assert.StartsWith("El código venció, ya fue usado o pertenece a un agente.", error.Message);
        }
    }

    [Fact]
    public async Task PlainHttpIsRefusedOutsideLoopback()
    {
        var enroll = await Assert.ThrowsAsync<InvalidOperationException>(() => Enrollment.RegisterAsync("http://print-server.example", "SERVER-1", "", "CODE"));
        Assert.Equal("La dirección debe usar HTTPS.", enroll.Message);
        var saved = new BridgeConfiguration("http://print-server.example", "id", "SERVER-1", "", "");
        Assert.Throws<InvalidOperationException>(() => saved.ServerUri);
        Assert.Throws<InvalidOperationException>(() => Agent.AgentConfiguration.CheckServer("http://print-server.example"));
    }

    [Fact]
    public async Task ServiceIsInstalledThenUpdatedAndLeftRunning()
    {
        // The second call finds the service already installed, which covers the update path named
        // in the test.
        await ServiceManager.InstallOrUpdateAsync(new Progress<string>());
        await ServiceManager.InstallOrUpdateAsync(new Progress<string>());

        var service = Path.Combine(Environment.GetEnvironmentVariable("SC_DIR")!, Program.ServiceName);
        Assert.Contains("RUNNING", (await ServiceManager.RunAsync("sc.exe", $"query \"{Program.ServiceName}\"")).Output);
        Assert.Equal($"\"{typeof(Program).Assembly.Location}\"", File.ReadAllText(Path.Combine(service, "binPath")).Trim());
        Assert.Equal("auto", File.ReadAllText(Path.Combine(service, "start")).Trim());
    }

    [Fact]
    public async Task ServiceMakesTheQueueUploadsWhatIsPrintedAndReportsANonPdf()
    {
        (await Enrollment.RegisterAsync(standIns.Url, "SERVER-3", "", await standIns.CodeAsync("bridge"))).Save();
        var configuration = BridgeConfiguration.Load();
        var port = StandIns.FreePort();
        // Putting the port in the queue name gives each run its own spooler folder.
        var queue = $"Caja {port}";
        var printer = (await standIns.PostAsync("/admin/printers", new { name = queue, bridgePort = port, captureMode = "PDF" })).GetProperty("id").GetString();
        using var api = new BridgeApiClient(configuration);
        var worker = new BridgeWorker(api, new QueueManager(), NullLogger<BridgeWorker>.Instance);
        await worker.StartAsync(default);
        try
        {
            StandIns.Until(() => File.ReadAllText(Path.Combine(standIns.Spooler, queue, ".printer.json")).Contains("Microsoft Print To PDF"));
            // Content without the %PDF header is the job expected to be reported as an error. The
            // next job starts with that header and is expected upstream as application/pdf.
            Print(port, "no es un PDF");
            Print(port, "%PDF-1.4 capturado");
            StandIns.Until(() => standIns.State().GetProperty("jobs").EnumerateArray().Any(job => job.GetProperty("printer").GetString() == printer
                && job.GetProperty("contentType").GetString() == "application/pdf"));
            // The error reaches the server with the next heartbeat, 30 s later.
            StandIns.Until(() => standIns.State().GetProperty("bridges").EnumerateArray().Single(bridge => bridge.GetProperty("id").GetString() == configuration.BridgeId)
                .GetProperty("lastError").GetString()!.Contains($"La cola '{queue}' no generó un PDF."));
            // Switched to RAW on the same port, the PDF listener gives way to a RAW one.
            (await standIns.Http.PutAsJsonAsync($"{standIns.Url}/admin/printers/{printer}", new { captureMode = "RAW" })).EnsureSuccessStatusCode();
            // Generic / Text Only in the same file shows the queue now uses RAW capture before the
            // next job is sent.
            StandIns.Until(() => File.ReadAllText(Path.Combine(standIns.Spooler, queue, ".printer.json")).Contains("Generic / Text Only"));
            Print(port, "texto plano");
            // RAW jobs are expected upstream as application/octet-stream.
            StandIns.Until(() => standIns.State().GetProperty("jobs").EnumerateArray().Any(job => job.GetProperty("printer").GetString() == printer
                && job.GetProperty("contentType").GetString() == "application/octet-stream"));
        }
        finally { await worker.StopAsync(default); }
    }

    [Fact]
    public async Task CaptureRefusesAJobOver25MegabytesWithoutUploadingIt()
    {
        var errors = new List<Exception>();
        var port = StandIns.FreePort();
        // The configuration is built directly with Create, so this test needs no enrolment or
        // code.
        using var api = new BridgeApiClient(BridgeConfiguration.Create(standIns.Url, new RegisteredBridge("id", "SERVER-4", ""), "token"));
        // The listener reports errors through this callback, which may run on another thread, so
        // the list is locked.
        await using var listener = new CaptureListener(new BridgePrinter("unknown", "Grande", port, "RAW", "active"), api, error => { lock (errors) errors.Add(error); });
        listener.Start();
        // 26 MB is over the 25 MB limit. The listener may drop the connection while the write is
        // still going, so an IOException from Print is expected and ignored.
        try { Print(port, new string('x', 26 * 1024 * 1024)); }
        catch (IOException) { }
        StandIns.Until(() => { lock (errors) return errors.Count > 0; });
        // The extra second gives a possible second error time to arrive, so Assert.Single really
        // checks that exactly one was reported.
        Thread.Sleep(1000);
        Assert.Equal("El trabajo supera 25 MB.", Assert.IsType<InvalidDataException>(Assert.Single(errors)).Message);
    }

    /// <summary>
    /// What a Standard TCP/IP port does with a printed job: one connection, closed at its end.
    /// </summary>
    private static void Print(int port, string content)
    {
        TcpClient? client = null;
        // TcpClient's constructor throws while nothing listens on the port, and Until counts that
        // as not yet, so this waits for the listener to start.
        StandIns.Until(() => (client = new TcpClient("127.0.0.1", port)).Connected);
        using var stream = client!.GetStream();
        var bytes = Encoding.UTF8.GetBytes(content);
        stream.Write(bytes, 0, bytes.Length);
    }
}
