/*
 * Tests CSV decoding, delimiter detection and the report export format. Csv.Decode reports through
 * its out flag whether it fell back from UTF-8. DetectDelimiter counts the candidate characters on
 * the header line only and breaks a tie in favour of the comma. ReportService.ToCsv quotes every
 * non-empty cell and writes missing values as bare empty cells.
 */
using System.Text;
using ObvaTix.Application.DataExchange;
using ObvaTix.Application.Reports;

namespace ObvaTix.Tests.Application;

public class DataExchangeCsvTests
{
    [Theory]
    [InlineData(new byte[] { 0xEF, 0xBB, 0xBF, 0x43, 0x61, 0x66, 0xC3, 0xA9 }, false)] // UTF-8 with a byte order mark
    [InlineData(new byte[] { 0x43, 0x61, 0x66, 0xE9 }, true)] // Latin-1 é is not valid UTF-8
    public void Decode_reads_utf8_and_falls_back_to_latin1(byte[] bytes, bool fallback)
    {
        Assert.Equal("Café", Csv.Decode(bytes, out var usedFallback));
        Assert.Equal(fallback, usedFallback);
    }

    [Theory]
    [InlineData("name;description;barcode\r\nA,1;B;C", ';')] // only the header line counts
    [InlineData("name,description;barcode", ',')] // a tie goes to the comma
    public void DetectDelimiter_picks_the_most_frequent_candidate_of_the_header(string text, char expected)
    {
        Assert.Equal(expected, Csv.DetectDelimiter(text));
    }

    [Fact]
    public void A_report_row_without_levels_exports_empty_level_cells()
    {
        // The null level and optional values must come out as empty unquoted cells, and the date
        // is written with hours and minutes.
        var row = new PlacementRowDto(Guid.NewGuid(), 7, "Loose", null, null, "Serum", "admin", null, null, new DateTime(2024, 3, 5), null, null, null, null, "Out of storage", null);

        var csv = Encoding.UTF8.GetString(ReportService.ToCsv(new TabularReportDto("Samples", 1, [row])).Content);

        Assert.EndsWith("\"7\",\"Loose\",,,\"Serum\",\"admin\",,,\"2024-03-05 00:00\",,,,,,,,,\"Out of storage\"\r\n", csv);
    }
}
