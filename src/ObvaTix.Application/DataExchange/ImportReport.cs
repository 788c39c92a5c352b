/*
 * Internal import result holding errors, warnings, column names, string-dictionary preview rows
 * and the date format style.
 */
using ObvaTix.Domain.Users;

namespace ObvaTix.Application.DataExchange;

internal sealed record ImportReport(
    IReadOnlyList<ImportIssueDto> Errors,
    IReadOnlyList<ImportIssueDto> Warnings,
    IReadOnlyList<string> Columns,
    IReadOnlyList<Dictionary<string, string>> Preview,
    DateFormatStyle DateFormat);
