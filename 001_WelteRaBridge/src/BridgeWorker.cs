namespace WelteRa.Bridge;

using WelteRa.Shared.Contracts;

internal sealed class BridgeWorker(BridgeApiClient api, QueueManager queues, ILogger<BridgeWorker> logger) : BackgroundService
{
    private readonly Dictionary<string, CaptureListener> _listeners = [];
    private string? _lastError;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var printers = await api.HeartbeatAsync(_lastError, stoppingToken);
                // Printers in any other status are skipped, but their existing listeners keep
                // running.
                foreach (var printer in printers.Where(item => item.Status == "active"))
                {
                    await queues.EnsureAsync(printer, stoppingToken);
                    // A change of port or capture mode gives a new key and starts a second
                    // listener; the old one is not stopped.
                    var key = $"{printer.Id}:{printer.BridgePort}:{printer.CaptureMode}";
                    if (_listeners.ContainsKey(key)) continue;
                    var listener = new CaptureListener(printer, api, ReportError);
                    listener.Start();
                    _listeners[key] = listener;
                    logger.LogInformation("Cola {Queue} escuchando en 127.0.0.1:{Port}", printer.ServerQueueName, printer.BridgePort);
                }
                // Cleared only after a full successful pass, so the next heartbeat reports the
                // previous failure once.
                _lastError = null;
            }
            catch (Exception exception)
            {
                ReportError(exception);
            }
            // Cancellation during the delay throws and ends the loop, which is how the service
            // stops.
            await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);
        }
    }

    private void ReportError(Exception error)
    {
        _lastError = error.Message;
        logger.LogError(error, "Error del Bridge");
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // Stops each loopback listener and waits for its accept loop before base shutdown.
        foreach (var listener in _listeners.Values) await listener.DisposeAsync();
        await base.StopAsync(cancellationToken);
    }
}
