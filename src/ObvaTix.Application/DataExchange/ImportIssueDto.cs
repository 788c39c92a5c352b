namespace ObvaTix.Application.DataExchange;

/// <summary>One row-level problem found during an import (validation or conflict).</summary>
public sealed record ImportIssueDto(int Row, string? Column, string Message);
