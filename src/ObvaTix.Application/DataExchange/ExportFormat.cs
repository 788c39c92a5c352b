namespace ObvaTix.Application.DataExchange;

/// <summary>The delimited format of an export.</summary>
public enum ExportFormat
{
    /// <summary>
    /// Explicit values keep a saved format choice stable if members are added.
    /// </summary>
    Csv = 0,
    Tsv = 1,
}
