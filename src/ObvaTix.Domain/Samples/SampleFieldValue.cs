using ObvaTix.Domain.Common;

namespace ObvaTix.Domain.Samples;

/// <summary>
/// The value of a <see cref="SampleFieldDefinition"/> on a specific <see cref="Sample"/>. The value is
/// stored as text and interpreted according to the field's <see cref="FieldType"/>.
/// </summary>
public sealed class SampleFieldValue : Entity
{
    /// <summary>
    /// Parameterless constructor for materialization; Value starts empty instead of null.
    /// </summary>
    private SampleFieldValue()
    {
        Value = string.Empty;
    }

    /// <summary>
    /// Internal, so values are created only through Sample, which has already normalized the value.
    /// </summary>
    internal SampleFieldValue(Guid sampleId, Guid fieldDefinitionId, string value, Guid updatedById, DateTime updatedUtc)
    {
        SampleId = sampleId;
        FieldDefinitionId = fieldDefinitionId;
        Value = value;
        UpdatedById = updatedById;
        UpdatedUtc = Guard.Utc(updatedUtc);
    }

    public Guid SampleId { get; private set; }

    public Guid FieldDefinitionId { get; private set; }

    /// <summary>The stored value, already normalized for the field's type (e.g. ISO dates).</summary>
    public string Value { get; private set; }

    public Guid UpdatedById { get; private set; }

    public DateTime UpdatedUtc { get; private set; }

    internal void Change(string value, Guid userId, DateTime utcNow)
    {
        // An unchanged value keeps its existing UpdatedById and UpdatedUtc, so re-saving the same
        // text does not reset the audit.
        if (value == Value)
        {
            return;
        }
        Value = value;
        UpdatedById = userId;
        UpdatedUtc = Guard.Utc(utcNow);
    }
}
