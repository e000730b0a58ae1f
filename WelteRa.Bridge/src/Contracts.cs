namespace WelteRa.Shared.Contracts;

internal sealed record HeartbeatRequest(string Version, string Hostname, string? LastError);
internal sealed record HeartbeatResponse(BridgePrinter[]? Printers);
internal sealed record BridgePrinter(string Id, string ServerQueueName, int BridgePort, string CaptureMode, string Status);
internal sealed record UploadJobRequest(string DocumentName, string ContentType, string PayloadBase64, int Copies);
