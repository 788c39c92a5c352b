using ObvaTix.Domain.Common;

namespace ObvaTix.Domain.Samples;

/// <summary>A specimen registered by a lab user, classified by a <see cref="SampleType"/>.</summary>
public sealed class Sample : AuditedEntity
{
    /// <summary>
    /// Holds at most one value per field definition; StoreValue updates or removes the existing
    /// entry rather than adding a second one.
    /// </summary>
    private readonly List<SampleFieldValue> _fieldValues = [];
    private readonly List<SamplePlacement> _placements = [];

    /// <summary>
    /// Parameterless constructor for materialization only; it skips validation, so Name starts
    /// empty here.
    /// </summary>
    private Sample()
    {
        Name = string.Empty;
    }

    public Sample(long sampleNumber, Guid sampleTypeId, Guid ownerId,
        string name, string? description, string? barcode, bool isPrivate)
    {
        // Zero and negative numbers are rejected; uniqueness per lab is not checked here.
        if (sampleNumber < 1)
        {
            throw new DomainException("sampleNumber.invalid", "Sample numbers start at 1.");
        }
        SampleNumber = sampleNumber;
        SampleTypeId = Guard.NotEmpty(sampleTypeId, nameof(sampleTypeId));
        OwnerId = Guard.NotEmpty(ownerId, nameof(ownerId));
        // Assigned first so the non-nullable property has a value before UpdateDetails runs its
        // checks.
        Name = string.Empty; // set (and validated) by UpdateDetails below
        UpdateDetails(name, description, barcode, isPrivate);
    }

    /// <summary>Per-lab consecutive human-facing number (1, 2, 3...), independent of the Guid key.</summary>
    public long SampleNumber { get; private set; }

    public Guid SampleTypeId { get; private set; }

    /// <summary>The lab user who registered the sample (and who a visibility-scoped user may belong to).</summary>
    public Guid OwnerId { get; private set; }

    public string Name { get; private set; }

    public string? Description { get; private set; }

    public string? Barcode { get; private set; }

    public bool IsPrivate { get; private set; }

    public string? PatientNumber { get; private set; }

    public string? PatientDocument { get; private set; }

    public DateOnly? PatientBirthDate { get; private set; }

    public string? ReferringHospital { get; private set; }

    public DateOnly? ReceptionDate { get; private set; }

    public string? Sector { get; private set; }

    /// <summary>The codes of the studies ordered on the sample, ';'-separated; null when there are none.</summary>
    public string? StudyCodes { get; private set; }

    /// <summary>
    /// Splits the stored text back into codes, giving an empty list for null or empty text, e.g.
    /// "HBSAG;ANTI-HCV" -&gt; ["HBSAG", "ANTI-HCV"].
    /// </summary>
    public IReadOnlyList<string> StudyList =>
        string.IsNullOrEmpty(StudyCodes)
            ? Array.Empty<string>()
            : StudyCodes.Split(';');

    public DateTime? DeletedUtc { get; private set; }

    public Guid? DeletedById { get; private set; }

    /// <summary>True once the sample has been soft-deleted.</summary>
    public bool IsDeleted => DeletedUtc.HasValue;

    public IReadOnlyCollection<SampleFieldValue> FieldValues => _fieldValues.AsReadOnly();

    /// <summary>Current shelf space on box positions; empty once the sample is out of storage.</summary>
    public IReadOnlyCollection<SamplePlacement> Placements => _placements.AsReadOnly();

    /// <summary>Updates the common attributes shown for every sample.</summary>
    public void UpdateDetails(string name, string? description, string? barcode, bool isPrivate)
    {
        // Each mutator checks for deletion first, so a soft-deleted sample can no longer be
        // changed through these methods.
        EnsureNotDeleted();
        Name = Guard.RequiredText(name, nameof(name), Limits.SampleNameMax);
        Description = Guard.OptionalText(description, nameof(description), Limits.SampleDescriptionMax);
        Barcode = Guard.OptionalText(barcode, nameof(barcode), Limits.BarcodeMax);
        IsPrivate = isPrivate;
    }

    /// <summary>Updates the ticket fields that identify and label a sample.</summary>
    public void UpdateTicket(string? patientNumber, string? document, DateOnly? birthDate,
        string? referringHospital, DateOnly? receptionDate, string? sector,
        IEnumerable<string> studies)
    {
        EnsureNotDeleted();
        // An empty patient number falls back to the one carried by the current barcode, so the
        // barcode must be set before the ticket is updated.
        PatientNumber = Guard.OptionalText(patientNumber, nameof(patientNumber), Limits.PatientNumberMax)
            ?? PatientNumberFromBarcode(Barcode);
        PatientDocument = Guard.OptionalText(document, "patientDocument", Limits.PatientDocumentMax);
        PatientBirthDate = birthDate;
        ReferringHospital = Guard.OptionalText(referringHospital, nameof(referringHospital), Limits.ReferringHospitalMax);
        ReceptionDate = receptionDate;
        Sector = Guard.OptionalText(sector, nameof(sector), Limits.SectorMax);
        // Null studies count as none; blank codes are dropped, and duplicates are removed only
        // after normalization, so "hbsag" and " HBsAg " collapse to one code.
        var codes = (studies ?? [])
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(Study.NormalizeCode)
            .Distinct()
            .ToList();
        var joined = codes.Count == 0 ? null : string.Join(';', codes);
        // The length limit applies to the joined text, separators included; an empty list stores
        // null instead of "".
        StudyCodes = joined is null || joined.Length <= Limits.StudyCodesMax
            ? joined
            : throw new DomainException("studies.too_long", "Too many studies for one sample.");
    }

    /// <summary>The patient number a barcode carries: six digits followed by one to three letters.</summary>
    public static string? PatientNumberFromBarcode(string? barcode)
    {
        var value = barcode?.Trim();
        // Lengths 7 to 9 allow a six-digit number plus one to three letters, e.g. "123456AB" ->
        // "123456", while "12345AB" -> null.
        return value is { Length : >= 7 and <= 9 }
            && value[..6].All(char.IsAsciiDigit)
            && value[6..].All(char.IsAsciiLetter)
            ? value[..6] : null;
    }

    /// <summary>Assigns the sample's barcode.</summary>
    public void AssignBarcode(string barcode)
    {
        EnsureNotDeleted();
        Barcode = Guard.RequiredText(barcode, nameof(barcode), Limits.BarcodeMax);
    }

    /// <summary>Transfers ownership to another lab user (affects visibility scoping).</summary>
    public void TransferOwnership(Guid newOwnerId)
    {
        EnsureNotDeleted();
        OwnerId = Guard.NotEmpty(newOwnerId, "ownerId");
    }

    /// <summary>
    /// Sets the value of a field defined by this sample's type. An empty value clears the field.
    /// </summary>
    public void SetFieldValue(SampleFieldDefinition field, string? rawValue, Guid userId, DateTime utcNow)
    {
        ArgumentNullException.ThrowIfNull(field);
        EnsureNotDeleted();
        // A field from another sample type is rejected, so values always match the sample's own
        // type schema.
        if (field.SampleTypeId != SampleTypeId)
        {
            throw new DomainException("field.wrong_type",
                $"Field '{field.Name}' does not belong to the sample's type.");
        }
        StoreValue(field.Id, field.Normalize(rawValue), userId, utcNow);
    }

    /// <summary>
    /// Stores a raw value for a field of this sample, trimming it to the stored column width — used by
    /// data imports, which accept source data loosely. An empty value clears the field.
    /// </summary>
    public void ImportFieldValue(Guid fieldDefinitionId, string? value, Guid userId, DateTime utcNow)
    {
        EnsureNotDeleted();
        // Skips type normalization and the type check, keeping only a trim and a cut at 4000
        // characters, the limit TryNormalize also enforces.
        var trimmed = value?.Trim();
        if (trimmed is { Length: > Limits.FieldValueMax })
        {
            trimmed = trimmed[..Limits.FieldValueMax];
        }
        StoreValue(fieldDefinitionId, string.IsNullOrEmpty(trimmed) ? null : trimmed, userId, utcNow);
    }

    /// <summary>Returns the stored value of a field, or null when the field has no value.</summary>
    public string? GetFieldValue(Guid fieldDefinitionId) =>
        _fieldValues.FirstOrDefault(v => v.FieldDefinitionId == fieldDefinitionId)?.Value;

    #region Placement

    /// <summary>Records that the sample occupies a box position. Reposition established ones via the returned record.</summary>
    public SamplePlacement AddPlacement(Guid boxId, int position, Guid placedById, DateTime utcNow)
    {
        EnsureNotDeleted();
        // The placement takes the sample's Id, so the sample must already have its key when
        // placed.
        var placement = new SamplePlacement(Id, boxId, position, placedById, utcNow);
        _placements.Add(placement);
        return placement;
    }

    /// <summary>
    /// Does not check deletion, so placements can still be removed from a deleted sample; returns
    /// silently when the placement is absent.
    /// </summary>
    public void RemovePlacement(SamplePlacement placement) => _placements.Remove(placement);

    #endregion

    /// <summary>Marks the sample as deleted but keeps the record for auditing.</summary>
    public void MarkDeleted(Guid userId, DateTime utcNow)
    {
        // Deletion requires an empty placement list, which keeps a deleted sample from occupying
        // any box position.
        if (_placements.Count > 0)
        {
            throw new DomainException("sample.still_placed",
                "Remove the sample from all boxes before deleting it.");
        }
        // No EnsureNotDeleted here, so deleting again overwrites the deletion time and user.
        DeletedUtc = Guard.Utc(utcNow);
        DeletedById = userId;
    }

    private void StoreValue(Guid fieldDefinitionId, string? value, Guid userId, DateTime utcNow)
    {
        var existing = _fieldValues.FirstOrDefault(v => v.FieldDefinitionId == fieldDefinitionId);
        // Null is the "no value" marker, so the row is removed instead of storing an empty string.
        if (value is null)
        {
            if (existing is not null)
            {
                _fieldValues.Remove(existing);
            }
            return;
        }
        if (existing is null)
        {
            _fieldValues.Add(new SampleFieldValue(Id, fieldDefinitionId, value, userId, utcNow));
        }
        else
        {
            existing.Change(value, userId, utcNow);
        }
    }

    private void EnsureNotDeleted()
    {
        if (IsDeleted)
        {
            throw new DomainException("sample.deleted", "The sample has been deleted.");
        }
    }
}
