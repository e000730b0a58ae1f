/*
 * Receives raw print jobs over TCP on the loopback interface at the printer's bridge port and
 * forwards each one to the server. Start binds the port and begins an accept loop; each accepted
 * connection is read to its end in its own task, checked, and uploaded through the API client.
 * Failures go to the reportError callback instead of being thrown, because nothing awaits the
 * per-connection tasks. DisposeAsync cancels the shared token and stops the socket, then waits for
 * the accept loop to end.
 */
namespace WelteRa.Bridge;

using System.Net;
using System.Net.Sockets;
using WelteRa.Shared.Contracts;

internal sealed class CaptureListener(BridgePrinter printer, BridgeApiClient api, Action<Exception> reportError) : IAsyncDisposable
{
    /// <summary>
    /// The limit is 26,214,400 bytes, and a job is rejected only once its running total grows past
    /// it.
    /// </summary>
    private const int MaxBytes = 25 * 1024 * 1024;
    private readonly TcpListener _listener = new(IPAddress.Loopback, printer.BridgePort);
    private readonly CancellationTokenSource _stop = new();
    private Task? _loop;

    public void Start()
    {
        _listener.Start();
        _loop = RunAsync(_stop.Token);
    }

    private async Task RunAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                // WaitAsync lets cancellation end a pending accept, which AcceptTcpClientAsync
                // called without a token would not observe.
                var client = await _listener.AcceptTcpClientAsync().WaitAsync(token);
                _ = HandleAsync(client, token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                break;
            }
            catch (Exception exception)
            {
                reportError(exception);
                // The pause keeps a persistent accept error from flooding reports; if cancellation
                // arrives during it, the delay throws and the loop ends.
                await Task.Delay(2000, token);
            }
        }
    }

    private async Task HandleAsync(TcpClient client, CancellationToken token)
    {
        using (client)
        {
            try
            {
                client.ReceiveTimeout = 30_000;
                using var memory = new MemoryStream();
                var buffer = new byte[64 * 1024];
                var stream = client.GetStream();
                while (true)
                {
                    // ReceiveTimeout holds only for synchronous reads, so the wait is bounded here.
                    var read = await stream.ReadAsync(buffer, token).AsTask().WaitAsync(TimeSpan.FromMilliseconds(client.ReceiveTimeout), token);
                    // A zero-length read means the sender closed its side, which marks the end of
                    // the job.
                    if (read == 0) break;
                    await memory.WriteAsync(buffer.AsMemory(0, read), token);
                    if (memory.Length > MaxBytes) throw new InvalidDataException("El trabajo supera 25 MB.");
                }

                var payload = memory.ToArray();
                if (payload.Length == 0) return;
                // A payload under four bytes compares a shorter span against the four-byte marker,
                // so it also fails this check.
                if (printer.CaptureMode.Equals("PDF", StringComparison.OrdinalIgnoreCase) && !payload.AsSpan(0, Math.Min(4, payload.Length)).SequenceEqual("%PDF"u8))
                    throw new InvalidDataException($"La cola '{printer.ServerQueueName}' no generó un PDF. Revisá el controlador Microsoft Print To PDF.");

                await api.UploadAsync(printer, payload, token);
            }
            catch (Exception exception)
            {
                reportError(exception);
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _listener.Stop();
        // Exceptions from the loop are ignored here, since the only goal is to wait for it to
        // stop.
        if (_loop is not null) { try { await _loop; } catch { } }
        _stop.Dispose();
    }
}
