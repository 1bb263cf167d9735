// Stand-in for the Plugin.Maui.OCR package (device ML Kit, not served here): the called members only,
// handing the image to Debian's tesseract CLI (package tesseract-ocr), which does the recognising.
using System.Diagnostics;
using Microsoft.Maui.Hosting;

namespace Plugin.Maui.OCR;

public class OcrResult
{
    public bool Success { get; set; }
    public string AllText { get; set; } = string.Empty;
}

public interface IOcrService
{
    Task InitAsync(CancellationToken ct = default);
    Task<OcrResult> RecognizeTextAsync(byte[] imageData, bool tryHard = false, CancellationToken ct = default);
}

public static class OcrPlugin
{
    public static IOcrService Default { get; } = new TesseractOcrService();
}

public static class OcrServiceExtensions
{
    /// <summary>
    /// Returns the builder unchanged in this stub and registers nothing with the service container,
    /// unlike the plugin, which registers IOcrService so it can be injected.
    /// </summary>
    public static MauiAppBuilder UseOcr(this MauiAppBuilder builder) => builder;
}

sealed class TesseractOcrService : IOcrService
{
    public Task InitAsync(CancellationToken ct = default) => Task.CompletedTask;

    public async Task<OcrResult> RecognizeTextAsync(byte[] imageData, bool tryHard = false, CancellationToken ct = default)
    {
        var image = Path.GetTempFileName();
        try
        {
            await File.WriteAllBytesAsync(image, imageData, ct);
            var start = new ProcessStartInfo("tesseract") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var arg in new[] { image, "stdout", "--psm", tryHard ? "3" : "6" }) start.ArgumentList.Add(arg);
            using var process = Process.Start(start)!;
            var text = await process.StandardOutput.ReadToEndAsync(ct);
            await process.WaitForExitAsync(ct);
            return new OcrResult { Success = process.ExitCode == 0 && text.Trim().Length > 0, AllText = text };
        }
        finally
        {
            File.Delete(image);
        }
    }
}
