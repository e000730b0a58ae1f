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
                var reported = _lastError;
                var printers = await api.HeartbeatAsync(reported, stoppingToken);
                // Printers in any other status are skipped. A listener whose printer is gone, paused
                // or changed is stopped first, so that its port is free for the new one.
                var active = printers.Where(item => item.Status == "active").ToList();
                foreach (var stale in _listeners.Keys.Except(active.Select(ListenerKey)).ToList())
                {
                    await _listeners[stale].DisposeAsync();
                    _listeners.Remove(stale);
                }
                foreach (var printer in active)
                {
                    await queues.EnsureAsync(printer, stoppingToken);
                    // A change of port or capture mode gives a new key, and so a new listener.
                    var key = ListenerKey(printer);
                    if (_listeners.ContainsKey(key)) continue;
                    var listener = new CaptureListener(printer, api, ReportError);
                    listener.Start();
                    _listeners[key] = listener;
                    logger.LogInformation("Cola {Queue} escuchando en 127.0.0.1:{Port}", printer.ServerQueueName, printer.BridgePort);
                }
                // Cleared only after a full successful pass, and only if no listener reported a
                // new failure meanwhile, so the next heartbeat reports each failure once.
                Interlocked.CompareExchange(ref _lastError, null, reported);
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

    private static string ListenerKey(BridgePrinter printer) => $"{printer.Id}:{printer.BridgePort}:{printer.CaptureMode}";

    private void ReportError(Exception error)
    {
        _lastError = error.Message;
        logger.LogError(error, "Error del Bridge");
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // Base shutdown ends the heartbeat loop first, so that no listener is added while each
        // one is stopped and its accept loop awaited.
        await base.StopAsync(cancellationToken);
        foreach (var listener in _listeners.Values) await listener.DisposeAsync();
    }
}
