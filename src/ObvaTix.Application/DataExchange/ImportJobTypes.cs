using ObvaTix.Domain.DataImport;
using ObvaTix.Domain.Users;

namespace ObvaTix.Application.DataExchange;

/// <summary>A CSV import: the body and its declared shape.</summary>
public sealed record ImportUpload(Stream Content, long Length, string? FileName, Guid SampleTypeId, Guid? OwnerId, string? Delimiter, DateFormatStyle? DateFormat);

/// <summary>An import job with its issues, columns and preview.</summary>
public sealed record ImportJobDto(
    Guid Id,
    string? FileName,
    Guid SampleTypeId,
    string SampleTypeName,
    Guid OwnerId,
    string OwnerName,
    string Delimiter,
    bool HasPositions,
    ImportJobStatus Status,
    int TotalRows,
    int ErrorCount,
    IReadOnlyList<ImportIssueDto> Errors,
    IReadOnlyList<ImportIssueDto> Warnings,
    IReadOnlyList<string> Columns,
    IReadOnlyList<IReadOnlyDictionary<string, string>> Preview,
    int ImportedCount,
    DateTime CreatedUtc,
    DateTime? CompletedUtc,
    string? FailureReason);
