/*
 * Immutable record pairing a field's id, name and type with an optional value.
 */
using ObvaTix.Domain.Samples;

namespace ObvaTix.Application.Samples;

public sealed record FieldValueDto(
    Guid FieldId,
    string Name,
    FieldType FieldType,
    string? Value);
