/*
 * Immutable records that carry sample types and their field definitions: full DTOs with Id and
 * Version, and slimmer request shapes without Id. FieldType comes from the imported domain
 * namespace.
 */
using ObvaTix.Domain.Samples;

namespace ObvaTix.Application.Samples;

public sealed record SampleTypeDto(
    Guid Id,
    string Name,
    string? Description,
    string? Icon,
    bool IsArchived,
    int SampleCount,
    IReadOnlyList<FieldDefinitionDto> Fields,
    long Version,
    IReadOnlyList<string> BarcodeSuffixes);

public sealed record FieldDefinitionDto(
    Guid Id,
    string Name,
    FieldType FieldType,
    IReadOnlyList<string>? Options,
    string? DefaultValue,
    bool IsRequired,
    bool IsActive,
    int DisplayOrder);

/// <summary>
/// Version and BarcodeSuffixes may be omitted, and then they stay null.
/// </summary>
public sealed record SampleTypeRequest(
    string Name,
    string? Description,
    string? Icon,
    long? Version = null,
    IReadOnlyList<string>? BarcodeSuffixes = null);

/// <summary>
/// When omitted, Options and DefaultValue are null, IsRequired is false and IsActive is true.
/// </summary>
public sealed record FieldRequest(
    string Name,
    FieldType FieldType,
    IReadOnlyList<string>? Options = null,
    string? DefaultValue = null,
    bool IsRequired = false,
    bool IsActive = true);

public sealed record ReorderFieldsRequest(IReadOnlyList<Guid> FieldIds);
