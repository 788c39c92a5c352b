using System.Text;

namespace ObvaTix.Application.Common;

/// <summary>
/// Builds a delimited text file in memory, one <see cref="Row"/> per line, lines ending in CRLF.
/// A cell holding the delimiter, a quote or a line break is always quoted, its quotes doubled;
/// with quoteAll every non-null cell is quoted. A null cell is left empty.
/// </summary>
public sealed class CsvWriter(char delimiter, bool quoteAll)
{
    private readonly StringBuilder _text = new();

    public void Row(IEnumerable<string?> cells)
    {
        var first = true;
        foreach (var cell in cells)
        {
            if (!first) _text.Append(delimiter);
            first = false;
            if (cell is null) continue;
            if (quoteAll || cell.IndexOfAny([delimiter, '"', '\r', '\n']) >= 0)
                _text.Append('"').Append(cell.Replace("\"", "\"\"")).Append('"');
            else
                _text.Append(cell);
        }
        _text.Append("\r\n");
    }

    /// <summary>The whole text as UTF-8 preceded by the byte order mark.</summary>
    public byte[] ToUtf8WithBom() => [.. Encoding.UTF8.GetPreamble(), .. Encoding.UTF8.GetBytes(_text.ToString())];
}
