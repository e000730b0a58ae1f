namespace WelteRa.Agent;

using System.ComponentModel;
using System.Runtime.InteropServices;

/// <summary>
/// Sends a payload unchanged to a Windows printer through the spooler with the RAW datatype.
/// </summary>
internal sealed class RawPrinter
{
    public void Print(string printerName, string documentName, byte[] payload, int copies)
    {
        if (copies is < 1 or > 100) throw new ArgumentOutOfRangeException(nameof(copies));
        if (!OpenPrinter(printerName, out var printer, IntPtr.Zero))
            throw new InvalidOperationException($"Windows no encuentra la impresora '{printerName}'. Revisá que el nombre coincida exactamente.");
        try
        {
            // The driver does not see RAW bytes, so each copy is a document of its own.
            for (var copy = 0; copy < copies; copy++)
            {
                if (StartDocPrinter(printer, 1, new DocInfo { Name = documentName, DataType = "RAW" }) == 0) throw new Win32Exception();
                try
                {
                    if (!WritePrinter(printer, payload, payload.Length, out var written) || written != payload.Length) throw new Win32Exception();
                }
                finally { EndDocPrinter(printer); }
            }
        }
        finally { ClosePrinter(printer); }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class DocInfo
    {
        public string? Name;
        public string? OutputFile;
        public string? DataType;
    }

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string name, out IntPtr printer, IntPtr defaults);

    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDocPrinter(IntPtr printer, int level, [In] DocInfo info);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr printer, byte[] bytes, int count, out int written);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr printer);
}
