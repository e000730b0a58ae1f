namespace WelteRa.Bridge;

using System.Text;
using WelteRa.Shared.Contracts;

/// <summary>
/// Keeps a local Windows print queue per printer that prints to a Standard TCP/IP port on the
/// printer's loopback port, where its CaptureListener waits.
/// </summary>
internal sealed class QueueManager
{
    private readonly HashSet<string> _ensured = [];

    public async Task EnsureAsync(BridgePrinter printer, CancellationToken token)
    {
        var driver = printer.CaptureMode.Equals("PDF", StringComparison.OrdinalIgnoreCase) ? "Microsoft Print To PDF" : "Generic / Text Only";
        var port = $"127.0.0.1_{printer.BridgePort}";
        // PowerShell runs only for a printer that is new or changed since it was last ensured.
        var key = $"{printer.ServerQueueName}|{port}|{driver}";
        if (_ensured.Contains(key)) return;
        token.ThrowIfCancellationRequested();
        var script = $$"""
            $ErrorActionPreference = 'Stop'
            $name = {{Quote(printer.ServerQueueName)}}; $port = {{Quote(port)}}; $driver = {{Quote(driver)}}
            if (-not (Get-PrinterPort -Name $port -ErrorAction SilentlyContinue)) { Add-PrinterPort -Name $port -PrinterHostAddress '127.0.0.1' -PortNumber {{printer.BridgePort}} }
            $queue = Get-Printer -Name $name -ErrorAction SilentlyContinue
            if (-not $queue) { Add-Printer -Name $name -DriverName $driver -PortName $port }
            elseif ($queue.DriverName -ne $driver -or $queue.PortName -ne $port) { Set-Printer -Name $name -DriverName $driver -PortName $port }
            """;
        var result = await ServiceManager.RunAsync("powershell.exe",
            "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script)));
        if (result.ExitCode != 0) throw new InvalidOperationException($"No se pudo preparar la cola '{printer.ServerQueueName}': {result.Output.Trim()}");
        _ensured.Add(key);
    }

    private static string Quote(string value) => "'" + value.Replace("'", "''") + "'";
}
