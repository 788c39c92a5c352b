/*
 * Checks label printing: which raw printer targets are allowed, the Code 128 module widths and
 * character range, and the PDF renderer's page count and text encoding. PDF bytes are read as
 * Latin-1 so each byte maps to one character and the output can be searched as text.
 */
using System.Text;
using ObvaTix.Application.Printing;
using ObvaTix.Domain.Printing;
using ObvaTix.Infrastructure.Printing;

namespace ObvaTix.Tests.Printing;

public class PrintingTests
{
    /// <summary>
    /// Only a two-part printer share or a numbered LPT or COM port passes, matched regardless of
    /// case; local files, device paths, deeper share paths, parent segments and port 0 are refused.
    /// </summary>
    [Theory]
    [InlineData(@"\\labserver\Zebra", true)]
    [InlineData(@"\\192.168.1.20\Label Printer", true)]
    [InlineData("LPT1", true)]
    [InlineData("com3", true)]
    [InlineData("", false)]
    [InlineData("LPT0", false)]
    [InlineData(@"C:\Windows\win.ini", false)]
    [InlineData(@"\\.\PhysicalDrive0", false)]
    [InlineData(@"\\labserver\share\file.txt", false)]
    [InlineData(@"\\labserver\..", false)]
    public void IsValidRawTarget_accepts_only_printer_shares_and_ports(string target, bool expected)
    {
        Assert.Equal(expected, PrintingService.IsValidRawTarget(target));
    }

    [Fact]
    public void Code128_modules_are_start_B_data_weighted_check_and_stop()
    {
        // "AB": values 33 and 34; check (104 + 33*1 + 34*2) % 103 = 102.
        int[] expected =
        [
            2, 1, 1, 2, 1, 4, // start B
            1, 1, 1, 3, 2, 3, // A
            1, 3, 1, 1, 2, 3, // B
            4, 1, 1, 1, 3, 1, // check 102
            2, 3, 3, 1, 1, 1, 2, // stop
        ];
        // Each symbol is six bar and space widths summing to 11 modules, and the stop symbol seven
        // widths summing to 13.
        Assert.Equal(expected, Code128.Modules("AB"));
    }

    [Theory]
    [InlineData("S-0042", true)]
    [InlineData("", false)]
    [InlineData("Échantillon", false)]
    public void Code128_encodes_only_code_set_B(string value, bool expected)
    {
        Assert.Equal(expected, Code128.CanEncode(value));
    }

    [Fact]
    public void Pdf_has_one_page_per_label()
    {
        var labels = new[] { new LabelData(1, "Serum A", Barcode: "S-0001"), new LabelData(2, "Serum B", Barcode: "S-0002") };
        var pdf = Encoding.Latin1.GetString(new PdfLabelRenderer().RenderPdf(new PrinterProfile("Labels", PrinterDriver.Pdf), labels));

        Assert.StartsWith("%PDF-1.4", pdf);
        Assert.Contains("/Count 2 >>", pdf);
        // The trailing space keeps the page tree's /Type /Pages from being counted.
        Assert.Equal(2, pdf.Split("/Type /Page ").Length - 1);
    }

    [Fact]
    public void Pdf_writes_the_location_separator_in_WinAnsi()
    {
        var profile = new PrinterProfile("Labels", PrinterDriver.Pdf);
        profile.Configure(PrinterDriver.Pdf, "", false, 50, 25, true, false, false, false, false, true, null);
        var pdf = Encoding.Latin1.GetString(new PdfLabelRenderer().RenderPdf(profile, [new LabelData(1, "Serum", Location: "F1 › B2")]));

        // The separator appears as the octal escape \233, byte 0x9B, its code in Windows-1252.
        Assert.Contains(@"(F1 \233 B2)", pdf);
    }
}
