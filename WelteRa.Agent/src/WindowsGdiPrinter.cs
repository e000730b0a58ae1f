/*
 * Sends print jobs through the Windows GDI print pipeline: either a test page described by JSON,
 * or a PDF that is rasterized one page at a time. Both paths build a PrintDocument, check that the
 * named printer exists, and set copies and margins. They then attach a PrintPage handler and call
 * Print, which raises that handler once per page until HasMorePages is false. For PDFs, each page
 * is rendered by Docnet at a DPI derived from the printer's resolution and copied into a bitmap.
 * The bitmap can be cropped to its detected content, then scaled to fit or to fill the printable
 * area.
 */
using System.Text.Json;
using System.Drawing;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using Docnet.Core;
using Docnet.Core.Models;

namespace WelteRa.Agent;

internal sealed class WindowsGdiPrinter
{
    /// <summary>
    /// Used as the render DPI when the driver reports no positive resolution, and as the lower
    /// bound of the clamp applied to real resolutions.
    /// </summary>
    private const int FallbackRenderDpi = 300;
    /// <summary>
    /// Case-insensitive matching lets JSON keys such as "title" bind to the record's Title.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public void PrintTestPage(string printerName, string documentName, byte[] payload, int copies)
    {
        // Copies is later cast to short, and this range keeps that cast lossless.
        if (copies is < 1 or > 100) throw new ArgumentOutOfRangeException(nameof(copies));
        var page = JsonSerializer.Deserialize<TestPagePayload>(payload, JsonOptions)
            ?? throw new InvalidDataException("La página de prueba GDI no es válida.");
        using var document = new PrintDocument();
        document.DocumentName = documentName;
        // StandardPrintController prints without the progress dialog that PrintDocument shows by
        // default.
        document.PrintController = new StandardPrintController();
        document.PrinterSettings.PrinterName = printerName;
        // IsValid is false when no installed printer has exactly this name.
        if (!document.PrinterSettings.IsValid)
            throw new InvalidOperationException($"Windows no encuentra la impresora '{printerName}'. Revisá que el nombre coincida exactamente.");
        document.PrinterSettings.Copies = (short)copies;
        // Margins are in hundredths of an inch, so 65 is 0.65 inch, and DrawTestPage lays out
        // inside the resulting MarginBounds.
        document.DefaultPageSettings.Margins = new Margins(65, 65, 65, 65);
        document.PrintPage += (_, args) => DrawTestPage(args, page, printerName);
        document.Print();
    }

    public void PrintPdf(string printerName, string documentName, byte[] payload, int copies, double? paperWidthMm, double? paperHeightMm, string? scaleMode)
    {
        if (copies is < 1 or > 100) throw new ArgumentOutOfRangeException(nameof(copies));
        // Rejects payloads lacking the "%PDF" header before they reach Docnet.
        if (payload.Length < 4 || !payload.AsSpan(0, 4).SequenceEqual("%PDF"u8))
            throw new InvalidDataException("El documento recibido no es un PDF válido.");

        // Captured by the PrintPage handler so that each successive PrintPage call renders the
        // next PDF page.
        int pageIndex = 0;
        using var document = new PrintDocument();
        document.DocumentName = documentName;
        document.PrintController = new StandardPrintController();
        document.PrinterSettings.PrinterName = printerName;
        if (!document.PrinterSettings.IsValid)
            throw new InvalidOperationException($"Windows no encuentra la impresora '{printerName}'. Revisá que el nombre coincida exactamente.");
        document.PrinterSettings.Copies = (short)copies;
        document.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        ApplyPaperSize(document, paperWidthMm, paperHeightMm);
        int printerDpi = document.DefaultPageSettings.PrinterResolution.X;
        // The render DPI is the printer DPI × 1.5, clamped to 300–400: for example, 300 DPI gives
        // 400, 200 gives 300 and 240 gives 360, while zero or negative gives 300.
        int renderDpi = printerDpi > 0 ? Math.Clamp((int)Math.Round(printerDpi * 1.5), FallbackRenderDpi, 400) : FallbackRenderDpi;
        // PDF units are 1/72 inch, so the scale factor renderDpi/72 (400 gives about 5.56) yields
        // pixels at the render DPI; Print runs before the reader is disposed.
        using var reader = DocLib.Instance.GetDocReader(payload, new PageDimensions(renderDpi / 72.0));
        document.PrintPage += (_, args) =>
        {
            using var pageReader = reader.GetPageReader(pageIndex);
            var raw = pageReader.GetImage();
            using var bitmap = new Bitmap(pageReader.GetPageWidth(), pageReader.GetPageHeight(), System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            var data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), System.Drawing.Imaging.ImageLockMode.WriteOnly, bitmap.PixelFormat);
            try
            {
                // Copies no more bytes than the bitmap's buffer holds, even if the rendered array
                // is longer.
                Marshal.Copy(raw, 0, data.Scan0, Math.Min(raw.Length, Math.Abs(data.Stride) * data.Height));
            }
            finally { bitmap.UnlockBits(data); }

            var graphics = args.Graphics ?? throw new InvalidOperationException("Windows no pudo preparar el PDF para imprimir.");
            // Nearest-neighbor sampling with no smoothing keeps rasterized text and barcode edges
            // hard when the image is scaled to device pixels.
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
            graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;
            // Falls back to the whole page when the margins leave no usable area.
            var bounds = args.MarginBounds.Width > 0 && args.MarginBounds.Height > 0 ? args.MarginBounds : args.PageBounds;
            // Any scale mode other than "crop_content", including null, draws the entire rendered
            // page.
            var source = scaleMode?.Equals("crop_content", StringComparison.OrdinalIgnoreCase) == true
                ? FindContentBounds(bitmap)
                : new Rectangle(0, 0, bitmap.Width, bitmap.Height);
            // "fill_page" covers the whole area and lets the overflow be clipped; every other mode
            // fits the image inside the area with blank borders.
            var target = scaleMode?.Equals("fill_page", StringComparison.OrdinalIgnoreCase) == true
                ? Fill(bounds, source.Width, source.Height)
                : FitInside(source.Width, source.Height, bounds);
            graphics.DrawImage(bitmap, target, source, GraphicsUnit.Pixel);
            pageIndex++;
            // pageIndex was advanced first, so with 3 pages the third call leaves pageIndex at 3
            // and stops the job.
            args.HasMorePages = pageIndex < reader.GetPageCount();
        };
        document.Print();
    }

    /// <summary>
    /// Scales by the smaller ratio so the whole image fits, then centers it: a 1000×2000 source in
    /// an 800×800 area gives a scale of 0.4 and a 400×800 rectangle at x=200.
    /// </summary>
    internal static Rectangle FitInside(int sourceWidth, int sourceHeight, Rectangle bounds)
    {
        if (sourceWidth <= 0 || sourceHeight <= 0) throw new ArgumentOutOfRangeException(nameof(sourceWidth), "El PDF tiene dimensiones inválidas.");
        if (bounds.Width <= 0 || bounds.Height <= 0) throw new InvalidOperationException("El controlador informó un área de impresión vacía.");
        double scale = Math.Min(bounds.Width / (double)sourceWidth, bounds.Height / (double)sourceHeight);
        int width = Math.Max(1, (int)Math.Round(sourceWidth * scale));
        int height = Math.Max(1, (int)Math.Round(sourceHeight * scale));
        int x = bounds.Left + (bounds.Width - width) / 2;
        int y = bounds.Top + (bounds.Height - height) / 2;
        return new Rectangle(x, y, width, height);
    }

    /// <summary>
    /// Scales by the larger ratio so the area is covered: the same 1000×2000 source into 800×800
    /// gives a scale of 0.8 and 800×1600 at y=-400, overflowing top and bottom equally.
    /// </summary>
    internal static Rectangle Fill(Rectangle bounds, int sourceWidth, int sourceHeight)
    {
        if (sourceWidth <= 0 || sourceHeight <= 0) throw new ArgumentOutOfRangeException(nameof(sourceWidth), "El PDF tiene dimensiones inválidas.");
        if (bounds.Width <= 0 || bounds.Height <= 0) throw new InvalidOperationException("El controlador informó un área de impresión vacía.");
        double scale = Math.Max(bounds.Width / (double)sourceWidth, bounds.Height / (double)sourceHeight);
        int width = Math.Max(1, (int)Math.Round(sourceWidth * scale));
        int height = Math.Max(1, (int)Math.Round(sourceHeight * scale));
        return new Rectangle(bounds.Left + (bounds.Width - width) / 2, bounds.Top + (bounds.Height - height) / 2, width, height);
    }

    /// <summary>
    /// Samples every second pixel, counts non-blank pixels per column and row, and trims 1% of the
    /// counts from each edge so isolated specks don't widen the box; it then pads the result and
    /// returns the full bitmap when there is too little content.
    /// </summary>
    private static Rectangle FindContentBounds(Bitmap bitmap)
    {
        const byte surfaceThreshold = 245;
        var full = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
        // The byte order is fixed by the requested format, and because all three color bytes are
        // compared against one threshold, their order does not change the result.
        var data = bitmap.LockBits(full, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            int stride = Math.Abs(data.Stride);
            var pixels = new byte[stride * data.Height];
            Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
            var xCounts = new int[bitmap.Width];
            var yCounts = new int[bitmap.Height];
            int total = 0;
            const int sampleStep = 2;
            for (int y = 0; y < bitmap.Height; y += sampleStep)
            {
                int row = y * stride;
                for (int x = 0; x < bitmap.Width; x += sampleStep)
                {
                    int offset = row + x * 4;
                    byte alpha = pixels[offset + 3];
                    // Fully transparent pixels count as background.
                    if (alpha == 0) continue;
                    // Composites over white, so a black byte at alpha 128 becomes (0 +
                    // 255×127)/255 = 127.
                    int r = (pixels[offset] * alpha + 255 * (255 - alpha)) / 255;
                    int g = (pixels[offset + 1] * alpha + 255 * (255 - alpha)) / 255;
                    int b = (pixels[offset + 2] * alpha + 255 * (255 - alpha)) / 255;
                    // Any pixel with all channels at 245 or above is treated as blank paper.
                    if (r >= surfaceThreshold && g >= surfaceThreshold && b >= surfaceThreshold) continue;
                    xCounts[x]++; yCounts[y]++; total++;
                }
            }
            // With fewer than 20 sampled content pixels, cropping is skipped.
            if (total < 20) return full;
            // For example, 5000 counted pixels give a trim of 50, so each edge is placed where the
            // cumulative count first exceeds 50.
            int trim = Math.Max(1, (int)Math.Ceiling(total * 0.01));
            int left = FindQuantile(xCounts, trim, false), right = FindQuantile(xCounts, trim, true);
            int top = FindQuantile(yCounts, trim, false), bottom = FindQuantile(yCounts, trim, true);
            if (right <= left || bottom <= top) return full;
            // Padding is 4% of the larger content dimension but at least 8 pixels, so content 1000
            // pixels wide gets 40.
            int padding = Math.Max(8, (int)Math.Round(Math.Max(right - left, bottom - top) * 0.04));
            left = Math.Max(0, left - padding); top = Math.Max(0, top - padding);
            right = Math.Min(bitmap.Width - 1, right + padding); bottom = Math.Min(bitmap.Height - 1, bottom + padding);
            // FromLTRB treats right and bottom as exclusive, hence the +1 on the inclusive
            // indices.
            return Rectangle.FromLTRB(left, top, right + 1, bottom + 1);
        }
        finally { bitmap.UnlockBits(data); }
    }

    /// <summary>
    /// Accumulates counts from the chosen end and returns the first index whose running sum exceeds
    /// trim.
    /// </summary>
    private static int FindQuantile(int[] histogram, int trim, bool fromEnd)
    {
        int sum = 0;
        if (!fromEnd)
        {
            for (int index = 0; index < histogram.Length; index++) { sum += histogram[index]; if (sum > trim) return index; }
            return 0;
        }
        for (int index = histogram.Length - 1; index >= 0; index--) { sum += histogram[index]; if (sum > trim) return index; }
        return histogram.Length - 1;
    }

    /// <summary>
    /// PaperSize takes hundredths of an inch, with the short edge as width and the long edge as
    /// height: 80×200 mm becomes 315×787; it is ignored unless both sides are 10–1000 mm.
    /// </summary>
    private static void ApplyPaperSize(PrintDocument document, double? widthMm, double? heightMm)
    {
        if (widthMm is not (>= 10 and <= 1000) || heightMm is not (>= 10 and <= 1000)) return;
        double shortMm = Math.Min(widthMm.Value, heightMm.Value);
        double longMm = Math.Max(widthMm.Value, heightMm.Value);
        document.DefaultPageSettings.PaperSize = new PaperSize(
            $"B-Print {widthMm:0.##} x {heightMm:0.##} mm",
            Math.Max(1, (int)Math.Round(shortMm / 25.4 * 100)),
            Math.Max(1, (int)Math.Round(longMm / 25.4 * 100)));
        // Landscape rotates the portrait-defined paper so its orientation matches the requested
        // width and height.
        document.DefaultPageSettings.Landscape = widthMm > heightMm;
    }

    /// <summary>
    /// Lays out top to bottom from MarginBounds.Top, advancing fixed offsets after each element.
    /// </summary>
    private static void DrawTestPage(PrintPageEventArgs args, TestPagePayload page, string printerName)
    {
        var graphics = args.Graphics ?? throw new InvalidOperationException("Windows no pudo preparar la página para imprimir.");
        var bounds = args.MarginBounds;
        using var titleFont = new Font("Segoe UI", 28, FontStyle.Bold);
        using var headingFont = new Font("Segoe UI", 20, FontStyle.Bold);
        using var bodyFont = new Font("Segoe UI", 11, FontStyle.Regular);
        using var detailFont = new Font("Segoe UI", 9, FontStyle.Regular);
        using var primary = new SolidBrush(Color.FromArgb(23, 111, 98));
        using var ink = new SolidBrush(Color.FromArgb(32, 44, 42));
        using var muted = new SolidBrush(Color.FromArgb(91, 109, 105));
        using var line = new Pen(Color.FromArgb(210, 224, 220));

        float top = bounds.Top;
        graphics.DrawString("B-Print", titleFont, primary, bounds.Left, top);
        top += 58;
        graphics.DrawLine(line, bounds.Left, top, bounds.Right, top);
        top += 34;
        graphics.DrawString(page.Title ?? "B-PRINT OK", headingFont, ink, bounds.Left, top);
        top += 42;
        graphics.DrawString(page.Subtitle ?? "Prueba de impresión remota", bodyFont, muted, bounds.Left, top);
        top += 48;
        foreach (var item in page.Lines ?? [])
        {
            // Each line is drawn in a 32-unit-tall rectangle as wide as the margins, so long text
            // wraps or is clipped within it.
            graphics.DrawString(item, bodyFont, ink, new RectangleF(bounds.Left, top, bounds.Width, 32));
            top += 30;
        }
        // The footer sits 55 units above the bottom margin unless the lines already reach past it,
        // in which case it goes 24 units below the last line.
        top = Math.Max(top + 24, bounds.Bottom - 55);
        graphics.DrawLine(line, bounds.Left, top, bounds.Right, top);
        graphics.DrawString($"Impresora: {printerName}", detailFont, muted, bounds.Left, top + 14);
        args.HasMorePages = false;
    }

    /// <summary>
    /// Null fields fall back to default texts, and null Lines prints no lines.
    /// </summary>
    private sealed record TestPagePayload(string? Title, string? Subtitle, string[]? Lines);
}
