// Stand-in for the print server (../../../shared/server-api.md), in memory: it checks one-time codes
// and tokens, queues uploaded jobs for the agents, hands out leases and records each outcome. Its
// /admin pages stand in for the server's web screens. Start: dotnet run --project stubs/print-server
// -- --urls http://127.0.0.1:5080
using System.Security.Cryptography;
using System.Text.Json;

var app = WebApplication.CreateBuilder(args).Build();
var gate = new object();
var codes = new Dictionary<string, Code>();
var bridges = new Dictionary<string, Client>();
var agents = new Dictionary<string, Client>();
var printers = new List<Printer>();
var jobs = new List<Job>();
long publicIds = 1000;

string NewId() => Guid.NewGuid().ToString("N");

// A code is used once, within 15 minutes, by its own kind of client.
bool TakeCode(string? value, string kind)
{
    if (value is null || !codes.TryGetValue(value, out var code) || code.Kind != kind || code.Used || code.Expires < DateTime.UtcNow) return false;
    return code.Used = true;
}

Client? Caller(HttpRequest request, Dictionary<string, Client> clients)
{
    var header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ") && clients.TryGetValue(header[7..], out var client) ? client : null;
}

IResult Enroll(Dictionary<string, Client> clients, string kind, EnrollBody body)
{
    lock (gate)
    {
        if (!TakeCode(body.Code, kind)) return Results.Unauthorized();
        var client = new Client(NewId(), body.Name ?? "", body.Location, body.Hostname, body.Version);
        var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        clients[token] = client;
        return Results.Ok(new Dictionary<string, object> { [kind] = client, ["token"] = token });
    }
}

Job Queue(Printer printer, string? documentName, string contentType, byte[] payload, int copies)
{
    var job = new Job(NewId(), ++publicIds, printer, documentName, contentType, payload, copies);
    jobs.Add(job);
    return job;
}

app.MapPost("/api/bridge/enroll", (EnrollBody body) => Enroll(bridges, "bridge", body));
app.MapPost("/api/agent/enroll", (EnrollBody body) => Enroll(agents, "agent", body));

app.MapPost("/api/bridge/heartbeat", (HttpRequest request, HeartbeatBody body) =>
{
    lock (gate)
    {
        if (Caller(request, bridges) is not { } bridge) return Results.Unauthorized();
        (bridge.LastHeartbeat, bridge.LastError, bridge.Version) = (DateTimeOffset.UtcNow, body.LastError, body.Version);
        return Results.Ok(new { printers = printers.Select(p => new { p.Id, p.ServerQueueName, p.BridgePort, p.CaptureMode, p.Status }) });
    }
});

app.MapPost("/api/bridge/printers/{id}/jobs", (HttpRequest request, string id, UploadBody body) =>
{
    lock (gate)
    {
        if (Caller(request, bridges) is null) return Results.Unauthorized();
        if (printers.Find(p => p.Id == id) is not { } printer) return Results.NotFound();
        byte[] payload;
        try { payload = Convert.FromBase64String(body.PayloadBase64 ?? ""); }
        catch (FormatException) { payload = []; }
        if (payload.Length == 0) return Results.BadRequest("El trabajo está vacío o no es base64 válido.");
        var job = Queue(printer, body.DocumentName, body.ContentType ?? "application/octet-stream", payload, body.Copies ?? 1);
        return Results.Created($"/admin/state#{job.Id}", new { job.Id, job.PublicId });
    }
});

app.MapPost("/api/agent/heartbeat", (HttpRequest request, HeartbeatBody body) =>
{
    lock (gate)
    {
        if (Caller(request, agents) is not { } agent) return Results.Unauthorized();
        (agent.LastHeartbeat, agent.Version) = (DateTimeOffset.UtcNow, body.Version);
        return Results.NoContent();
    }
});

app.MapPost("/api/agent/jobs/claim", (HttpRequest request) =>
{
    lock (gate)
    {
        if (Caller(request, agents) is null) return Results.Unauthorized();
        // A lease that ran out without a report hands the job out again.
        var job = jobs.Find(j => j.Status == "queued" || j.Status == "leased" && j.LeaseExpires < DateTimeOffset.UtcNow);
        if (job is null) return Results.NoContent();
        (job.Status, job.LeaseId, job.LeaseExpires) = ("leased", NewId(), DateTimeOffset.UtcNow.AddMinutes(5));
        var p = job.Printer;
        return Results.Ok(new
        {
            id = job.Id, public_id = job.PublicId, document_name = job.DocumentName, content_type = job.ContentType,
            payload_base64 = Convert.ToBase64String(job.Payload), payload_sha256 = Convert.ToHexStringLower(SHA256.HashData(job.Payload)),
            copies = job.Copies, lease_id = job.LeaseId,
            printer = new { name = p.Name, physical_name = p.PhysicalName, format = p.Format, paper_width_mm = p.PaperWidthMm, paper_height_mm = p.PaperHeightMm, scale_mode = p.ScaleMode }
        });
    }
});

app.MapPost("/api/agent/jobs/{id}/status", (HttpRequest request, string id, StatusBody body) =>
{
    lock (gate)
    {
        if (Caller(request, agents) is null) return Results.Unauthorized();
        if (jobs.Find(j => j.Id == id) is not { } job) return Results.NotFound();
        if (job.LeaseId is null || job.LeaseId != body.LeaseId) return Results.Conflict();
        (job.Status, job.Error) = (body.Status ?? "failed", body.ErrorMessage);
        return Results.NoContent();
    }
});

app.MapPost("/admin/codes", (CodeBody body) =>
{
    if (body.Kind is not ("bridge" or "agent")) return Results.BadRequest("kind: bridge o agent");
    var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(4));
    lock (gate) codes[code] = new Code(body.Kind, DateTime.UtcNow.AddMinutes(15));
    return Results.Ok(new { code });
});

app.MapPost("/admin/printers", (Printer body) =>
{
    var printer = body with
    {
        Id = NewId(), ServerQueueName = body.ServerQueueName ?? body.Name, CaptureMode = body.CaptureMode ?? "PDF",
        Status = body.Status ?? "active", Format = body.Format ?? "gdi", ScaleMode = body.ScaleMode ?? "fit"
    };
    lock (gate) printers.Add(printer);
    return Results.Created($"/admin/state#{printer.Id}", printer);
});

// In place of the screen that edits a printer: what a bridge sees of it (port, capture mode, status).
app.MapPut("/admin/printers/{id}", (string id, Printer body) =>
{
    lock (gate)
    {
        var index = printers.FindIndex(p => p.Id == id);
        if (index < 0) return Results.NotFound();
        var old = printers[index];
        printers[index] = old with
        {
            BridgePort = body.BridgePort == 0 ? old.BridgePort : body.BridgePort,
            CaptureMode = body.CaptureMode ?? old.CaptureMode, Status = body.Status ?? old.Status
        };
        return Results.Ok(printers[index]);
    }
});

app.MapPost("/admin/printers/{id}/test-page", (string id) =>
{
    lock (gate)
    {
        if (printers.Find(p => p.Id == id) is not { } printer) return Results.NotFound();
        var page = JsonSerializer.SerializeToUtf8Bytes(new { title = "B-PRINT OK", subtitle = "Prueba de impresión remota", lines = new[] { $"Impresora: {printer.Name}", $"Enviada: {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss}" } });
        var job = Queue(printer, $"Página de prueba {printer.Name}", "application/json", page, 1);
        return Results.Created($"/admin/state#{job.Id}", new { job.Id, job.PublicId });
    }
});

app.MapGet("/admin/state", () =>
{
    lock (gate)
        return Results.Ok(new
        {
            bridges = bridges.Values, agents = agents.Values, printers,
            jobs = jobs.Select(j => new { j.Id, j.PublicId, printer = j.Printer.Id, j.DocumentName, j.ContentType, j.Copies, j.Status, j.Error })
        });
});

app.Run();

record Code(string Kind, DateTime Expires) { public bool Used { get; set; } }
record EnrollBody(string? Code, string? Name, string? Location, string? Hostname, string? Version);
record HeartbeatBody(string? Version, string? LastError);
record UploadBody(string? DocumentName, string? ContentType, string? PayloadBase64, int? Copies);
record StatusBody(string? LeaseId, string? Status, string? ErrorMessage);
record CodeBody(string? Kind);
record Printer(string? Id, string? Name, string? ServerQueueName, int BridgePort, string? CaptureMode, string? Status,
    string? PhysicalName, string? Format, double? PaperWidthMm, double? PaperHeightMm, string? ScaleMode);

class Client(string id, string name, string? location, string? hostname, string? version)
{
    public string Id => id;
    public string Name => name;
    public string? Location => location;
    public string? Hostname => hostname;
    public string? Version { get; set; } = version;
    public DateTimeOffset? LastHeartbeat { get; set; }
    public string? LastError { get; set; }
}

class Job(string id, long publicId, Printer printer, string? documentName, string contentType, byte[] payload, int copies)
{
    public string Id => id;
    public long PublicId => publicId;
    public Printer Printer => printer;
    public string? DocumentName => documentName;
    public string ContentType => contentType;
    public byte[] Payload => payload;
    public int Copies => copies;
    public string Status { get; set; } = "queued";
    public string? Error { get; set; }
    public string? LeaseId { get; set; }
    public DateTimeOffset LeaseExpires { get; set; }
}
