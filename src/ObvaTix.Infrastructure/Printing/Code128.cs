namespace ObvaTix.Infrastructure.Printing;

/// <summary>
/// Code 128 in code set B (ASCII 32 to 127), the set that covers printable barcode text without
/// switching sets.
/// </summary>
public static class Code128
{
    private const int StartB = 104;
    private const int Stop = 106;

    /// <summary>
    /// Bar, space, bar, space, bar, space widths of each symbol value 0 to 105, then the stop
    /// pattern, which ends with a seventh (bar) module.
    /// </summary>
    private static readonly string[] Patterns =
    [
        "212222", "222122", "222221", "121223", "121322", "131222", "122213", "122312", "132212", "221213",
        "221312", "231212", "112232", "122132", "122231", "113222", "123122", "123221", "223211", "221132",
        "221231", "213212", "223112", "312131", "311222", "321122", "321221", "312212", "322112", "322211",
        "212123", "212321", "232121", "111323", "131123", "131321", "112313", "132113", "132311", "211313",
        "231113", "231311", "112133", "112331", "132131", "113123", "113321", "133121", "313121", "211331",
        "231131", "213113", "213311", "213131", "311123", "311321", "331121", "312113", "312311", "332111",
        "314111", "221411", "431111", "111224", "111422", "121124", "121421", "141122", "141221", "112214",
        "112412", "122114", "122411", "142112", "142211", "241211", "221114", "413111", "241112", "134111",
        "111242", "121142", "121241", "114212", "124112", "124211", "411212", "421112", "421211", "212141",
        "214121", "412121", "111143", "111341", "131141", "114113", "114311", "411113", "411311", "113141",
        "114131", "311141", "411131", "211412", "211214", "211232", "2331112",
    ];

    /// <summary>True when every character is in code set B and there is at least one.</summary>
    public static bool CanEncode(string value) => value.Length > 0 && value.All(c => c is >= ' ' and <= '\x7F');

    /// <summary>
    /// Module widths, bar first: start B, one symbol per character, the mod-103 check symbol, stop.
    /// </summary>
    public static IReadOnlyList<int> Modules(string value)
    {
        if (!CanEncode(value))
        {
            throw new ArgumentException("Only ASCII 32 to 127 can be encoded in Code 128 B.", nameof(value));
        }
        // In set B a character's value is its code minus 32; the check symbol weights the start
        // symbol by 1 and each character by its 1-based position.
        var symbols = new List<int> { StartB };
        symbols.AddRange(value.Select(c => c - 32));
        var check = StartB;
        for (var index = 1; index < symbols.Count; index++)
        {
            check += symbols[index] * index;
        }
        symbols.Add(check % 103);
        symbols.Add(Stop);
        return symbols.SelectMany(symbol => Patterns[symbol].Select(width => width - '0')).ToList();
    }
}
