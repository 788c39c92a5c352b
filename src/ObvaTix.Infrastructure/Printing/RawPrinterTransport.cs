/*
 * Sends raw printer commands by opening the target as an existing file and writing them. It only
 * works when PrintingOptions.AllowRawOutput is set and the process runs on Windows.
 */
using System.Text;
using ObvaTix.Application.Printing;
using Microsoft.Extensions.Options;

namespace ObvaTix.Infrastructure.Printing;

public sealed class RawPrinterTransport : IRawPrinterTransport
{
    private IOptions<PrintingOptions> _options;
    public RawPrinterTransport(IOptions<PrintingOptions> options)
    {
        _options = options;
    }
    public bool IsEnabled => _options.Value.AllowRawOutput && OperatingSystem.IsWindows();

    public async Task SendAsync(string target, string commands, CancellationToken ct)
    {
        if (!IsEnabled)
        {
            throw new InvalidOperationException("Raw printing is disabled.");
        }
        if (!PrintingService.IsValidRawTarget(target))
        {
            throw new InvalidOperationException("Invalid printer target.");
        }
        // Line endings are normalised to CRLF and one more CRLF is appended; "A\nB\r\n" becomes
        // "A\r\nB\r\n\r\n", encoded as Latin-1.
        var bytes = Encoding.Latin1.GetBytes(commands.Replace("\r\n", "\n", StringComparison.Ordinal).Replace("\n", "\r\n", StringComparison.Ordinal) + "\r\n");
        // FileMode.Open fails on a missing target instead of creating a file.
        await using var stream = new FileStream(target, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
        await stream.WriteAsync(bytes, ct);
    }
}
