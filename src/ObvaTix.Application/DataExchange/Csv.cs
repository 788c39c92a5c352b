using System.Text;
using ObvaTix.Domain.Users;

namespace ObvaTix.Application.DataExchange;

/// <summary>Reading delimited text: decoding, delimiter detection and splitting into records.</summary>
public static class Csv
{
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>
    /// Decodes the bytes as UTF-8 (a leading byte order mark is dropped); bytes that are not valid
    /// UTF-8 are read as Latin-1 instead, and <paramref name="usedFallback"/> tells which happened.
    /// </summary>
    public static string Decode(byte[] bytes, out bool usedFallback)
    {
        try
        {
            usedFallback = false;
            return StrictUtf8.GetString(bytes).TrimStart('\uFEFF');
        }
        catch (DecoderFallbackException)
        {
            usedFallback = true;
            return Encoding.Latin1.GetString(bytes);
        }
    }

    /// <summary>
    /// The candidate (',', ';' or tab) found most often on the first line; ',' on a tie or when
    /// none is there.
    /// </summary>
    public static char DetectDelimiter(string text)
    {
        var header = text.Split('\n', 2)[0];
        return new[] { ',', ';', '\t' }.OrderByDescending(c => header.Count(x => x == c)).First();
    }

    /// <summary>
    /// Splits the text into records of cells. A cell may be quoted, which lets it hold the delimiter
    /// and line breaks; "" inside quotes is one quote. CRLF, LF and CR all end a record.
    /// </summary>
    internal static List<string[]> Parse(string text, char delimiter)
    {
        var records = new List<string[]>();
        var cells = new List<string>();
        var cell = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (quoted)
            {
                if (c != '"') cell.Append(c);
                else if (i + 1 < text.Length && text[i + 1] == '"') cell.Append(text[++i]);
                else quoted = false;
            }
            else if (c == '"' && cell.Length == 0) quoted = true;
            else if (c == delimiter) { cells.Add(cell.ToString()); cell.Clear(); }
            else if (c is '\r' or '\n')
            {
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                cells.Add(cell.ToString());
                cell.Clear();
                records.Add([.. cells]);
                cells.Clear();
            }
            else cell.Append(c);
        }

        // The last record needs no line break after it.
        if (cell.Length > 0 || cells.Count > 0)
        {
            cells.Add(cell.ToString());
            records.Add([.. cells]);
        }
        return records;
    }

    /// <summary>How a date is written in a file for the given style (the same for export and import).</summary>
    internal static string DatePattern(DateFormatStyle style) => style switch
    {
        DateFormatStyle.Uk => "dd-MMM-yyyy",
        DateFormatStyle.Us => "MMM-dd-yyyy",
        _ => "yyyy-MM-dd",
    };
}
