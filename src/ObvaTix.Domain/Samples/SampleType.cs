using ObvaTix.Domain.Common;

namespace ObvaTix.Domain.Samples;

/// <summary>
/// Classifies samples and owns the set of sample fields each sample of that type is to be
/// described with — a master-detail schema: type -> fields -> values.
/// </summary>
public sealed class SampleType : AuditedEntity
{
    private readonly List<SampleFieldDefinition> _fields = [];

    /// <summary>
    /// Parameterless constructor for materialization; it skips Update's validation and default
    /// icon.
    /// </summary>
    private SampleType() 
    {
        Name = string.Empty;
        Icon = string.Empty;
    }

    public SampleType(string name, string? description, string icon)
    {
        Name = string.Empty;
        Icon = string.Empty;
        Update(name, description, icon);
    }

    public string Name { get; private set; }

    public string? Description { get; private set; }

    /// <summary>Key identifying the icon the type is represented with.</summary>
    public string Icon { get; private set; }

    /// <summary>Archived types are hidden from new-sample entry but kept for existing samples.</summary>
    public bool IsArchived { get; private set; }

    /// <summary>The type's barcode letter suffixes, ';'-separated; null when there are none.</summary>
    public string? BarcodeSuffixes { get; private set; }

    /// <summary>
    /// Returns the suffixes in stored order; null or empty storage gives an empty list.
    /// </summary>
    public IReadOnlyList<string> BarcodeSuffixList =>
        string.IsNullOrEmpty(BarcodeSuffixes)
            ? Array.Empty<string>()
            : BarcodeSuffixes.Split(';');

    public IReadOnlyCollection<SampleFieldDefinition> Fields => _fields.AsReadOnly();

    /// <summary>Fields in display order (ties broken by id for a stable order).</summary>
    public IReadOnlyList<SampleFieldDefinition> OrderedFields =>
        _fields.OrderBy(f => f.DisplayOrder).ThenBy(f => f.Id).ToList();

    public void Update(string name, string? description, string icon)
    {
        Name = Guard.RequiredText(name, nameof(name), Limits.SampleTypeNameMax);
        Description = Guard.OptionalText(description, nameof(description), Limits.SampleTypeDescriptionMax);
        // A missing icon falls back to "vial" rather than staying empty.
        Icon = Guard.OptionalText(icon, nameof(icon), Limits.IconMax) ?? "vial";
    }

    /// <summary>
    /// Sets the type's barcode letter suffixes: trimmed, uppercased, without duplicates, each 1 to 3
    /// letters.
    /// </summary>
    public void SetBarcodeSuffixes(IEnumerable<string> suffixes)
    {
        // Uppercasing before Distinct makes "ab" and "AB" one suffix; a null element throws on
        // Trim.
        var normalized = (suffixes ?? [])
            .Select(s => s.Trim().ToUpperInvariant())
            .Where(s => s.Length > 0)
            .Distinct()
            .ToList();
        // Length is checked after trimming, so " abc " -> "ABC" passes while "ABCD" or "A1" fails.
        var illegal = normalized.FirstOrDefault(s => s.Length > 3 || !s.All(char.IsAsciiLetter));
        if (illegal is not null)
        {
            throw new DomainException("barcodeSuffixes.invalid",
                $"'{illegal}' is not valid: barcode letters must be 1 to 3 letters (A-Z).");
        }
        BarcodeSuffixes = normalized.Count == 0 ? null : string.Join(';', normalized);
    }

    public void Archive() => IsArchived = true;

    public void Restore() => IsArchived = false;

    #region Fields (aggregate children owned by this type)

    public SampleFieldDefinition AddField(string name, FieldType type, IEnumerable<string> options,
        string? defaultValue, bool isRequired)
    {
        // The definition is built and validated before the duplicate check, so an invalid field
        // fails before the name comparison runs.
        var field = new SampleFieldDefinition(Id, name, type, options, defaultValue, isRequired, NextOrder());
        EnsureUniqueName(field.Name);
        _fields.Add(field);
        return field;
    }

    public void UpdateField(Guid fieldId, string name, FieldType type, IEnumerable<string> options,
        string? defaultValue, bool isRequired, bool isActive)
    {
        var field = GetField(fieldId);
        var normalizedName = Guard.RequiredText(name, nameof(name), Limits.FieldNameMax);
        // Names are compared case-insensitively, and the field's own id is excluded so it can keep
        // or re-case its name.
        EnsureUniqueName(normalizedName, exceptId: fieldId);
        field.Update(normalizedName, type, options, defaultValue, isRequired, isActive);
    }

    /// <summary>
    /// Removes only the definition; values stored on samples for this field id are left in place
    /// here.
    /// </summary>
    public void RemoveField(Guid fieldId) => _fields.Remove(GetField(fieldId));

    /// <summary>Reorders the fields; the ids must enumerate exactly this type's fields.</summary>
    public void ReorderFields(IReadOnlyList<Guid> orderedFieldIds)
    {
        // The count, distinctness and membership checks together require a permutation of the
        // current fields, e.g. three fields need exactly their three ids in some order.
        if (orderedFieldIds.Count != _fields.Count
            || orderedFieldIds.Distinct().Count() != _fields.Count
            || orderedFieldIds.Any(id => _fields.All(f => f.Id != id)))
        {
            throw new DomainException("fields.reorder_invalid",
                "The new order must list every field of the sample type exactly once.");
        }
        // Assigns dense orders 0..n-1, which also closes gaps left by removed fields.
        for (var i = 0; i < orderedFieldIds.Count; i++)
        {
            GetField(orderedFieldIds[i]).SetDisplayOrder(i);
        }
    }

    public SampleFieldDefinition GetField(Guid fieldId) =>
        _fields.FirstOrDefault(f => f.Id == fieldId)
        ?? throw new DomainException("field.not_found", "The field does not belong to this sample type.");

    /// <summary>
    /// Adds one to the current maximum rather than using the count, so removals cannot produce a
    /// duplicate order, e.g. orders {0, 3} -&gt; 4.
    /// </summary>
    private int NextOrder() => _fields.Count == 0 ? 0 : _fields.Max(f => f.DisplayOrder) + 1;

    private void EnsureUniqueName(string name, Guid? exceptId = null)
    {
        var duplicate = _fields.Any(f => f.Id != exceptId
            && string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
        if (duplicate)
        {
            throw new DomainException("field.duplicate_name",
                $"A field named '{name}' already exists in this sample type.");
        }
    }
    #endregion
}
