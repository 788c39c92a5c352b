/*
 * Immutable records carry maintenance data: backup metadata and validation results, a database
 * check outcome, restore and reset requests that each carry a confirmation string, and an
 * integrity report.
 */
using ObvaTix.Application.Reports;

namespace ObvaTix.Application.Maintenance;

public sealed record BackupInfo(
    string FileName,
    BackupKind Kind,
    DateTime CreatedUtc,
    string CreatedBy,
    long SizeBytes,
    string Sha256,
    string SchemaVersion);

public sealed record BackupValidation(
    bool IsValid,
    string Error,
    string SchemaVersion,
    IReadOnlyList<string> Warnings);

public sealed record DatabaseCheckResult(bool Ok, IReadOnlyList<string> Messages);

public sealed record RestoreRequest(string FileName, string Confirmation);

public sealed record ResetRequest(string Confirmation);

/// <summary>
/// Combines one database check result with the alerts, whose type comes from the reports namespace.
/// </summary>
public sealed record IntegrityReportDto(
    DatabaseCheckResult Database,
    IReadOnlyList<AlertDto> Alerts);
