using ObvaTix.Domain.Printing;

namespace ObvaTix.Application.Printing;

/// <summary>
/// Renders labels to a PDF document.
/// </summary>
public interface ILabelRenderer
{
    /// <summary>Renders the given labels for the given printer profile as PDF bytes.</summary>
    byte[] RenderPdf(PrinterProfile profile, IReadOnlyList<LabelData> labels);
}
