// Compiled into the Bridge and the Agent: each registers itself under its own Program.ServiceName.
#if AGENT
namespace WelteRa.Agent;
#else
namespace WelteRa.Bridge;
#endif

using System.Diagnostics;

internal static class ServiceManager
{
    private const int ServiceNotInstalled = 1060, ServiceNotActive = 1062;

    /// <summary>
    /// Registers the running exe as the Windows service (automatic start) and restarts it so that
    /// it loads the settings just saved.
    /// </summary>
    public static async Task InstallOrUpdateAsync(IProgress<string> progress)
    {
        var name = $"\"{Program.ServiceName}\"";
        var binPath = $"binPath= \"\\\"{typeof(ServiceManager).Assembly.Location}\\\"\"";
        progress.Report("Registrando el servicio de Windows…");
        var exists = !Failed(await RunAsync("sc.exe", $"query {name}"), ServiceNotInstalled);
        Check(await RunAsync("sc.exe", $"{(exists ? "config" : "create")} {name} {binPath} start= auto DisplayName= {name}"));
        progress.Report("Deteniendo el servicio…");
        var stop = await RunAsync("sc.exe", $"stop {name}");
        if (!Failed(stop, ServiceNotActive)) Check(stop);
        // sc stop only asks; the service must be stopped before it can start again.
        for (var wait = 0; wait < 60 && !(await RunAsync("sc.exe", $"query {name}")).Output.Contains("STOPPED"); wait++)
            await Task.Delay(500);
        progress.Report("Iniciando el servicio…");
        Check(await RunAsync("sc.exe", $"start {name}"));
    }

    // sc's error number is read from its output: an exit code outside Windows keeps only 8 bits.
    private static bool Failed((int ExitCode, string Output) result, int error) => result.ExitCode != 0 && result.Output.Contains($" {error}:");

    private static void Check((int ExitCode, string Output) result)
    {
        if (result.ExitCode != 0) throw new InvalidOperationException($"No se pudo configurar el servicio ({result.ExitCode}): {result.Output.Trim()}");
    }

    /// <summary>
    /// Runs a Windows tool and returns its exit code with everything it wrote.
    /// </summary>
    internal static async Task<(int ExitCode, string Output)> RunAsync(string file, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(file, arguments)
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true
        })!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        await Task.Run(process.WaitForExit);
        return (process.ExitCode, await output + await error);
    }
}
