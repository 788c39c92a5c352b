using ObvaTix.Application.DataExchange;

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
}
