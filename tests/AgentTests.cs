namespace WelteRa.Tests;

using System.Drawing;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using WelteRa.Agent;
using WelteRa.Shared.Contracts;

[Collection("stand-ins")]
public sealed class AgentTests(StandIns standIns)
{
    // Pdfium rebuilds the missing cross-reference table.
    private static readonly byte[] Pdf = Encoding.ASCII.GetBytes("%PDF-1.4\n1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj\n2 0 obj<</Type/Pages/Kids[3 0 R]/Count 1>>endobj\n"
        + "3 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 200 200]/Contents 4 0 R>>endobj\n4 0 obj<</Length 22>>stream\n0 0 1 rg 20 20 90 60 re f\nendstream endobj\ntrailer<</Root 1 0 R>>\n%%EOF\n");

    [Fact]
    public async Task EnrollVerbLinksTheAgentAndRefusesABridgeCodeOrMissingArguments()
    {
        var messages = new StringWriter();
        // Console.Error is process-wide, so the finally below puts it back even when an assertion
        // fails.
        var console = Console.Error;
        Console.SetError(messages);
        try
        {
            // Without a code the verb exits with 1 and prints the usage line checked below.
            Assert.Equal(1, await Program.Main(["enroll", standIns.Url]));
            Assert.Equal(1, await Program.Main(["enroll", standIns.Url, await standIns.CodeAsync("bridge")]));
            Assert.Equal(0, await Program.Main(["enroll", standIns.Url, (await standIns.CodeAsync("agent")).ToLowerInvariant(), "Mostrador"]));
        }
        finally { Console.SetError(console); }

        Assert.Contains("Uso: WelteRa.Agent.exe enroll <servidor> <código> [nombre]", messages.ToString());
        Assert.Contains("El código venció, ya fue usado o pertenece a un Bridge.", messages.ToString());
        Assert.Equal("Mostrador", AgentConfiguration.Load().AgentName);
    }

    [Fact]
    public async Task ServicePrintsRawPdfAndTestPageJobsAndReportsFailures()
    {
        // Enrolls again so that this test has an agent configuration whichever test runs first.
        Assert.Equal(0, await Program.Main(["enroll", standIns.Url, await standIns.CodeAsync("agent")]));
        var bridge = await Bridge.Enrollment.RegisterAsync(standIns.Url, "SERVER-5", "", await standIns.CodeAsync("bridge"));
        using var http = new HttpClient { BaseAddress = new Uri(standIns.Url) };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", bridge.Token);
        // A unique folder keeps the .prn counts below to this test's jobs.
        var zebra = Directory.CreateDirectory(Path.Combine(standIns.Spooler, "Zebra " + Guid.NewGuid().ToString("N"))).FullName;
        var raw = await PrinterAsync("Etiquetas", Path.GetFileName(zebra), "raw");
        // No spooler folder exists for "No existe", so this job is the one expected to fail.
        var missing = await PrinterAsync("Perdida", "No existe", "raw");
        var pdf = await PrinterAsync("Oficina", "PDF", "gdi");
        async Task<string> Queue(string printer, string contentType, byte[] payload, int copies)
        {
            using var response = await http.PostAsJsonAsync($"/api/bridge/printers/{printer}/jobs", new UploadJobRequest("Prueba", contentType, Convert.ToBase64String(payload), copies));
            return JsonDocument.Parse(await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync()).RootElement.GetProperty("id").GetString()!;
        }
        // The order matters: outcomes are compared by position below.
        var jobs = new[]
        {
            await Queue(raw, "application/octet-stream", Encoding.ASCII.GetBytes("^XA^FDHola^FS^XZ"), 2),
            await Queue(pdf, "application/pdf", Pdf, 1),
            (await standIns.PostAsync($"/admin/printers/{pdf}/test-page")).GetProperty("id").GetString(),
            await Queue(missing, "application/octet-stream", [1, 2, 3], 1),
        };
        // The folder may already hold files, so only the growth is counted: the PDF job and the
        // test page make 2.
        var output = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF"));
        var printedBefore = output.GetFiles().Length;

        using var api = new AgentApiClient(AgentConfiguration.Load());
        var worker = new AgentWorker(api, new RawPrinter(), new WindowsGdiPrinter(), NullLogger<AgentWorker>.Instance);
        await worker.StartAsync(default);
        JsonElement[] outcomes = [];
        try
        {
            // Outcomes is assigned inside the condition so the last poll's values are still there
            // after Until returns.
            StandIns.Until(() => (outcomes = jobs.Select(id => standIns.State().GetProperty("jobs").EnumerateArray().Single(job => job.GetProperty("id").GetString() == id)).ToArray())
                .All(job => job.GetProperty("status").GetString() is "printed" or "failed"));
        }
        finally { await worker.StopAsync(default); }

        Assert.Equal(["printed", "printed", "printed", "failed"], outcomes.Select(job => job.GetProperty("status").GetString()));
        Assert.StartsWith("Windows no encuentra la impresora 'No existe'.", outcomes[3].GetProperty("error").GetString());
        // Copies = 2 gives two .prn files, each with the whole payload.
        Assert.Equal(["^XA^FDHola^FS^XZ", "^XA^FDHola^FS^XZ"], Directory.GetFiles(zebra, "*.prn").Select(File.ReadAllText));
        StandIns.Until(() => output.GetFiles().Length == printedBefore + 2);

        // A payload that does not match its checksum is not printed.
        await Queue(raw, "application/octet-stream", [1, 2, 3], 1);
        // Claimed directly, with the worker stopped, and given a checksum of the right length that
        // does not belong to the payload.
        var damaged = (await api.ClaimAsync(default))! with { PayloadSha256 = new string('0', 64) };
        var outcome = worker.Print(damaged);
        Assert.Equal(("failed", "El documento llegó dañado: su SHA-256 no coincide."), (outcome.Status, outcome.ErrorMessage));
        // Still two files: the damaged job wrote nothing.
        Assert.Equal(2, Directory.GetFiles(zebra, "*.prn").Length);
    }

    [Fact]
    public void FitKeepsTheWholePageAndFillCoversTheBounds()
    {
        var bounds = new Rectangle(0, 0, 800, 800);
        // A 1000×2000 page in 800×800: fit scales by min(0.8, 0.4) = 0.4 to 400×800 and centres it
        // at x = (800 − 400) / 2 = 200.
        Assert.Equal(new Rectangle(200, 0, 400, 800), WindowsGdiPrinter.FitInside(1000, 2000, bounds));
        // Fill scales by max(0.8, 0.4) = 0.8 to 800×1600 and centres it at y = (800 − 1600) / 2 =
        // −400, so it overflows at the top and bottom.
        Assert.Equal(new Rectangle(0, -400, 800, 1600), WindowsGdiPrinter.Fill(bounds, 1000, 2000));
        Assert.Throws<InvalidOperationException>(() => WindowsGdiPrinter.FitInside(1000, 2000, Rectangle.Empty));
    }

    // Paused, so that the Bridge's service test leaves these printers alone.
    private async Task<string> PrinterAsync(string name, string physicalName, string format)
        => (await standIns.PostAsync("/admin/printers", new { name, physicalName, format, status = "paused" })).GetProperty("id").GetString()!;
}
