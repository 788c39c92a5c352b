namespace ObvaTix.Application.Printing;

/// <summary>
/// Sends commands to a printer endpoint over a raw transport.
/// </summary>
public interface IRawPrinterTransport
{
    /// <summary>True when the transport is enabled.</summary>
    bool IsEnabled { get; }

    /// <summary>Sends the printer commands to the given target.</summary>
    Task SendAsync(string target, string commands, CancellationToken ct);
}
