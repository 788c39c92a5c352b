/*
 * Renders labels as a small PDF 1.4 document with one page per label, each sized from the
 * profile's millimetre dimensions. RenderPdf registers regular and bold Helvetica fonts and
 * reserves the page-tree object. It builds a content stream and page per label, then fills in the
 * page tree and adds the catalog. PdfWriter numbers objects in insertion order, and Build writes
 * them with a cross-reference table. BuildContent stacks text lines from the top down and then
 * draws a Code 128 barcode in the remaining height. Fit truncates text by estimated width, and
 * Escape turns it into PDF string-literal bytes.
 */
using System.Globalization;
using System.Text;
using ObvaTix.Application.Printing;
using ObvaTix.Domain.Printing;

namespace ObvaTix.Infrastructure.Printing;

public sealed class PdfLabelRenderer : ILabelRenderer
{
    /// <summary>
    /// There are 72 points per inch and 25.4 mm per inch, so a 50 mm width becomes about 141.73 pt.
    /// </summary>
    private const double PointsPerMm = 72.0 / 25.4;

    public byte[] RenderPdf(PrinterProfile profile, IReadOnlyList<LabelData> labels)
    {
        ArgumentNullException.ThrowIfNull(profile);
        var width = (double)profile.LabelWidthMm * PointsPerMm;
        var height = (double)profile.LabelHeightMm * PointsPerMm;
        // An empty label list still produces one placeholder page, so the document always has at
        // least one page.
        var documentLabels = labels.Count > 0 ? labels : [new LabelData(0, "(no labels)")];
        var writer = new PdfWriter();
        var regular = writer.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
        var bold = writer.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>");
        // The page tree is reserved first because every page must name its parent id before the
        // list of kids is known.
        var pagesId = writer.Reserve();
        var pageIds = new List<int>();

        foreach (var label in documentLabels)
        {
            var content = BuildContent(profile, label, width, height);
            var contentId = writer.AddStream(content);
            // F1 and F2 here are the font names BuildContent selects for regular and bold text.
            var pageId = writer.Add($"<< /Type /Page /Parent {pagesId} 0 R /MediaBox [0 0 {F(width)} {F(height)}] /Resources << /Font << /F1 {regular} 0 R /F2 {bold} 0 R >> >> /Contents {contentId} 0 R >>");
            pageIds.Add(pageId);
        }

        // Fills the reserved object with all page references in label order.
        writer.Set(pagesId, $"<< /Type /Pages /Kids [{string.Join(' ', pageIds.Select(id => $"{id} 0 R"))}] /Count {pageIds.Count} >>");
        var catalog = writer.Add($"<< /Type /Catalog /Pages {pagesId} 0 R >>");
        return writer.Build(catalog);
    }

    private static string BuildContent(PrinterProfile profile, LabelData label, double width, double height)
    {
        var content = new StringBuilder();
        // For a 50 × 25 mm label (141.73 × 70.87 pt), the margin is 6% of the shorter side, 4.25
        // pt, and baseSize is 70.87/8, about 8.86 pt, inside the 5–12 clamp.
        var margin = Math.Min(width, height) * 0.06;
        var y = height - margin;
        var textWidth = width - margin * 2;
        var baseSize = Math.Clamp(height / 8, 5, 12);
        // Each line moves y down by its size to the baseline, then by another quarter size as
        // spacing. Blank values and lines that would drop below the bottom margin are skipped.
        void WriteText(string? value, bool bold, double size)
        {
            if (string.IsNullOrWhiteSpace(value) || y - size < margin)
            {
                return;
            }
            y -= size;
            var text = Fit(value, textWidth, size);
            content.Append(CultureInfo.InvariantCulture, $"BT /{(bold ? "F2" : "F1")} {F(size)} Tf {F(margin)} {F(y)} Td ({Escape(text)}) Tj ET\n");
            y -= size * 0.25;
        }

        // Lines are written in a fixed order with shrinking sizes: name in bold at the base size,
        // then type and description at 0.8, then location at 0.7.
        if (profile.IncludeName) WriteText(label.Name, true, baseSize);
        if (profile.IncludeSampleType) WriteText(label.SampleType, false, baseSize * 0.8);
        if (profile.IncludeDescription) WriteText(label.Description, false, baseSize * 0.8);
        if (profile.IncludeLocation) WriteText(label.Location, false, baseSize * 0.7);

        var barcode = label.Barcode;
        if (profile.IncludeBarcode && !string.IsNullOrEmpty(barcode) && Code128.CanEncode(barcode))
        {
            // Space for the human-readable text under the bars is at least 5 pt, plus a 2 pt gap.
            var textReserve = profile.IncludeBarcodeText ? Math.Max(5, baseSize * 0.75) : 0;
            var barcodeHeight = y - margin - textReserve - (textReserve > 0 ? 2 : 0);
            // With less than 6 pt left, nothing is drawn for the barcode, not even its text,
            // because the fallback branch below is not taken.
            if (barcodeHeight > 6)
            {
                var modules = Code128.Modules(barcode);
                // Even indexes are drawn as bars and odd ones as spaces. The 20 extra units give a
                // 10-unit quiet zone on each side, and scale stretches the whole run across the
                // text width.
                var units = modules.Sum() + 20;
                var scale = textWidth / units;
                var x = margin + 10 * scale;
                // Bar height is capped at 45% of the label height, even when more room is left.
                var barHeight = Math.Min(barcodeHeight, height * 0.45);
                var barcodeBottom = y - barHeight;
                // Sets the fill colour to black for the bar rectangles.
                content.Append("0 g\n");
                for (var index = 0; index < modules.Count; index++)
                {
                    var barWidth = modules[index] * scale;
                    if (index % 2 == 0)
                    {
                        content.Append(CultureInfo.InvariantCulture, $"{F(x)} {F(barcodeBottom)} {F(barWidth)} {F(barHeight)} re f\n");
                    }
                    x += barWidth;
                }
                if (textReserve > 0)
                {
                    var text = Fit(barcode, textWidth, textReserve);
                    var estimated = EstimateWidth(text, textReserve);
                    // Centres the text using the same width estimate that Fit uses, clamped so it
                    // never starts left of the margin.
                    var textX = margin + Math.Max(0, (textWidth - estimated) / 2);
                    // The baseline sits one point below the textReserve band under the bars.
                    content.Append(CultureInfo.InvariantCulture, $"BT /F1 {F(textReserve)} Tf {F(textX)} {F(barcodeBottom - textReserve - 1)} Td ({Escape(text)}) Tj ET\n");
                }
            }
        }
        else if (profile.IncludeBarcodeText && !string.IsNullOrEmpty(barcode))
        {
            // When the barcode is not requested, is empty, or cannot be encoded, its value can
            // still print as an ordinary text line.
            WriteText(barcode, false, baseSize * 0.8);
        }

        return content.ToString();
    }

    /// <summary>
    /// Line breaks become spaces. If the text is too wide, characters are dropped from the end
    /// until text plus an ellipsis fits, or one character remains. At size 10 with a 50 pt width,
    /// 12 characters (66 pt) trim to 8 plus the ellipsis (49.5 pt).
    /// </summary>
    private static string Fit(string value, double maxWidth, double size)
    {
        var text = value.Replace("\r", " ", StringComparison.Ordinal).Replace("\n", " ", StringComparison.Ordinal);
        if (EstimateWidth(text, size) <= maxWidth)
        {
            return text;
        }
        while (text.Length > 1 && EstimateWidth(text + "…", size) > maxWidth)
        {
            text = text[..^1];
        }
        return text + "…";
    }

    /// <summary>
    /// A rough width of 0.55 em per character, used instead of real Helvetica metrics.
    /// </summary>
    private static double EstimateWidth(string text, double size) => text.Length * size * 0.55;

    private static string Escape(string text)
    {
        var builder = new StringBuilder(text.Length);
        // The ellipsis and the location separator '›' are mapped to their WinAnsiEncoding codes
        // 0x85 and 0x9B. They are then written below as the octal escapes \205 and \233.
        foreach (var ch in text.Select(ch => ch switch { '…' => '\u0085', '›' => '\u009B', _ => ch }))
        {
            // Parentheses and backslashes are escaped. Control characters and anything above 255
            // become '?'. Codes from 127 to 255 are written as octal escapes, such as 0x85 as
            // \205.
            if (ch == '(' || ch == ')' || ch == '\\') builder.Append('\\').Append(ch);
            else if (ch < 32 || ch > 255) builder.Append('?');
            else if (ch > 126) builder.Append(CultureInfo.InvariantCulture, $"\\{Convert.ToString(ch, 8)}");
            else builder.Append(ch);
        }
        return builder.ToString();
    }

    /// <summary>
    /// Writes at most three decimals with a dot separator whatever the current culture; for
    /// example, 141.732283 becomes "141.732".
    /// </summary>
    private static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    private sealed class PdfWriter
    {
        /// <summary>
        /// The object number is the list index plus one; a null entry is a reserved object not yet
        /// set.
        /// </summary>
        private readonly List<string?> _objects = [];

        /// <summary>
        /// Returns the new object's 1-based number, which is the list count after adding.
        /// </summary>
        public int Reserve()
        {
            _objects.Add(null);
            return _objects.Count;
        }

        public int Add(string body)
        {
            _objects.Add(body);
            return _objects.Count;
        }

        public void Set(int id, string body) => _objects[id - 1] = body;

        public int AddStream(string content)
        {
            // Length counts Latin-1 bytes to match how Build encodes the output.
            var length = Encoding.Latin1.GetByteCount(content);
            return Add($"<< /Length {length} >>\nstream\n{content}\nendstream");
        }

        public byte[] Build(int catalogId)
        {
            using var stream = new MemoryStream();
            // The second header line holds high-byte characters that mark the file as binary.
            Write("%PDF-1.4\n%âãÏÓ\n");
            var offsets = new List<long>();
            for (var index = 0; index < _objects.Count; index++)
            {
                // Records each object's byte offset for the cross-reference table.
                offsets.Add(stream.Position);
                // A reserved object never set is written as the PDF null object.
                Write($"{index + 1} 0 obj\n{_objects[index] ?? "null"}\nendobj\n");
            }
            var xref = stream.Position;
            var sb = new StringBuilder();
            // Entry 0 is the standard free head with generation 65535, so the table has one more
            // entry than there are objects.
            sb.Append(CultureInfo.InvariantCulture, $"xref\n0 {_objects.Count + 1}\n0000000000 65535 f \n");
            foreach (var offset in offsets)
            {
                // Each entry is a 10-digit offset, generation 0 and the in-use flag.
                sb.Append(CultureInfo.InvariantCulture, $"{offset:D10} 00000 n \n");
            }
            // startxref points at the byte where the xref keyword begins.
            sb.Append(CultureInfo.InvariantCulture, $"trailer\n<< /Size {_objects.Count + 1} /Root {catalogId} 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            Write(sb.ToString());
            return stream.ToArray();

            void Write(string s)
            {
                var bytes = Encoding.Latin1.GetBytes(s);
                stream.Write(bytes, 0, bytes.Length);
            }
        }
    }
}

public sealed class PrintingOptions
{
    public const string SectionName = "ObvaTix:Printing";
    /// <summary>
    /// RawPrinterTransport only sends output while this is true.
    /// </summary>
    public bool AllowRawOutput { get; set; }
}
