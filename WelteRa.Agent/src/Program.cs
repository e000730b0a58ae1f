/*
 * Picks how the agent process runs: an "enroll" command, an interactive setup window, or a hosted
 * Windows service. The service path needs the config file first, then registers the configuration,
 * API client, printers and worker as singletons and runs the host until it stops. The records
 * carry job, printer and status data, and their attributes set the JSON names. A failure while
 * building or running the host is appended to a log file and becomes exit code 1.
 */
using System.Text.Json.Serialization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;

namespace WelteRa.Agent;

internal sealed record RegisterResponse(RegisteredAgent Agent, string Token);
internal sealed record HeartbeatRequest(string Version, string Hostname);
internal sealed record ClaimedPrinter(
    string Name,
    [property: JsonPropertyName("physical_name")] string? PhysicalName,
    string Format,
    [property: JsonPropertyName("paper_width_mm")] double? PaperWidthMm,
    [property: JsonPropertyName("paper_height_mm")] double? PaperHeightMm,
    [property: JsonPropertyName("scale_mode")] string ScaleMode);

/// <summary>
/// JsonPropertyName pins snake_case wire names for the multiword fields, while the other fields use
/// whatever naming the serializer is configured with.
/// </summary>
internal sealed record ClaimedJob(
    string Id,
    [property: JsonPropertyName("public_id")] long PublicId,
    [property: JsonPropertyName("document_name")] string? DocumentName,
    [property: JsonPropertyName("content_type")] string? ContentType,
    [property: JsonPropertyName("payload_base64")] string PayloadBase64,
    [property: JsonPropertyName("payload_sha256")] string PayloadSha256,
    int Copies,
    [property: JsonPropertyName("lease_id")] string LeaseId,
    ClaimedPrinter Printer);

/// <summary>
/// Unlike the claim records, this request names its fields in camelCase.
/// </summary>
internal sealed record JobStatusRequest(
    [property: JsonPropertyName("leaseId")] string LeaseId,
    string Status,
    [property: JsonPropertyName("errorMessage")] string? ErrorMessage = null);

internal static class Program
{
    public const string AgentVersion = "0.5.5";
    public const string ServiceName = "B-Print Agent";

    [STAThread]
    public static async Task<int> Main(string[] args)
    {
        // The match ignores case, and the arguments after "enroll" are passed on without it.
        if (args.FirstOrDefault()?.Equals("enroll", StringComparison.OrdinalIgnoreCase) == true)
            return await Enrollment.RunAsync(args.Skip(1).ToArray());

        // Only a non-service launch with no arguments opens the setup form, so any argument or a
        // service start falls through to the host.
        if (!WindowsServiceHelpers.IsWindowsService() && args.Length == 0)
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            System.Windows.Forms.Application.Run(new SetupForm());
            return 0;
        }

        // Exit code 2 marks a missing configuration before any host is built.
        if (!File.Exists(AgentPaths.ConfigPath))
            return 2;

        try
        {
            var builder = Host.CreateApplicationBuilder(args);
            builder.Services.AddWindowsService(options => options.ServiceName = ServiceName);
            // Load runs inside the try, so a bad configuration is logged and exits with 1.
            builder.Services.AddSingleton(AgentConfiguration.Load());
            builder.Services.AddSingleton<AgentApiClient>();
            builder.Services.AddSingleton<RawPrinter>();
            builder.Services.AddSingleton<WindowsGdiPrinter>();
            builder.Services.AddHostedService<AgentWorker>();
            await builder.Build().RunAsync();
            return 0;
        }
        catch (Exception error)
        {
            EventLogFallback.Write(error);
            return 1;
        }
    }
}

internal static class EventLogFallback
{
    public static void Write(Exception error)
    {
        // Every exception is swallowed here, so logging can never throw out of Main's catch block.
        try
        {
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WelteRa");
            Directory.CreateDirectory(directory);
            // Each entry starts with a round-trip ("O") timestamp followed by the full exception
            // text.
            File.AppendAllText(Path.Combine(directory, "agent-errors.log"), $"{DateTimeOffset.Now:O} {error}\r\n");
        }
        catch
        {
        }
    }
}
