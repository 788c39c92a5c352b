/*
 * Manages sample types and their field definitions on an EF Core context: it lists and reads types
 * with counts of live samples, creates types blank or from a template, and renames, archives and
 * deletes them. It also adds, changes, removes and reorders fields. Every write except DeleteAsync
 * starts at LoadForWriteAsync, which checks write access, loads the type tracked with its fields,
 * and can pin a concurrency version. Each write records an audit entry before SaveChangesAsync,
 * and most then re-read the type through GetAsync to return a fresh DTO. Names must be unique
 * ignoring case, and barcode suffixes may not be shared between types.
 */
using ObvaTix.Application.Abstractions;
using ObvaTix.Application.Common;
using ObvaTix.Domain.Samples;
using Microsoft.EntityFrameworkCore;

namespace ObvaTix.Application.Samples;

/// <summary>Sample type and field-definition management.</summary>
public sealed class SampleTypeService
{
    private readonly IObvaTixDbContext _db;
    private readonly ICurrentUser _currentUser;
    private readonly IAuditLog _audit;
    private readonly ISampleTypeTemplateProvider _templates;

    public SampleTypeService(IObvaTixDbContext db, ICurrentUser currentUser, IAuditLog audit, ISampleTypeTemplateProvider templates)
    {
        _db = db;
        _currentUser = currentUser;
        _audit = audit;
        _templates = templates;
    }

    public async Task<IReadOnlyList<SampleTypeDto>> ListAsync(bool includeArchived, CancellationToken ct)
    {
        // Archived types are dropped only when includeArchived is false, and the fields are loaded
        // so that ToDto can list them.
        var types = await _db.SampleTypes.AsNoTracking().Include(t => t.Fields)
            .Where(t => includeArchived || !t.IsArchived)
            .OrderBy(t => t.Name)
            .ToListAsync(ct);

        // A second grouped query counts samples per type, skipping soft-deleted ones. A type with
        // no live samples has no key in the dictionary, so GetValueOrDefault gives it 0.
        var counts = await _db.Samples.AsNoTracking()
            .Where(s => s.DeletedUtc == null)
            .GroupBy(s => s.SampleTypeId)
            .Select(g => new { SampleTypeId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.SampleTypeId, x => x.Count, ct);

        return types.Select(t => ToDto(t, counts.GetValueOrDefault(t.Id))).ToList();
    }

    public async Task<Result<SampleTypeDto>> GetAsync(Guid id, CancellationToken ct)
    {
        // The type is read untracked. The count that follows excludes samples whose DeletedUtc is
        // set, the same as ListAsync.
        var type = await _db.SampleTypes.AsNoTracking().Include(t => t.Fields)
            .FirstOrDefaultAsync(t => t.Id == id, ct);
        if (type is null) return Error.NotFound("sampleType", id);

        var sampleCount = await _db.Samples
            .CountAsync(s => s.SampleTypeId == id && s.DeletedUtc == null, ct);
        return ToDto(type, sampleCount);
    }

    public IReadOnlyList<SampleTypeTemplateDto> ListTemplates() => _templates.GetTemplates();

    public async Task<Result<SampleTypeDto>> CreateAsync(SampleTypeRequest request, CancellationToken ct)
    {
        // The write check comes before any database work, so a caller without access gets the
        // access error even for a duplicate name.
        var accessError = Access.RequireWrite(_currentUser);
        if (accessError is not null) return accessError;

        // The duplicate check uses the name as the new entity holds it, not the raw request value.
        var type = new SampleType(request.Name, request.Description, request.Icon);
        if (await NameExistsAsync(type.Name, null, ct))
            return Error.Conflict("sampleType.duplicate", $"A sample type named '{type.Name}' already exists.");

        // The suffixes are set first because SuffixConflictAsync reads them from the entity. The
        // conflict check runs before Add, so a rejected request leaves nothing pending in the
        // context.
        type.SetBarcodeSuffixes(request.BarcodeSuffixes);
        var conflict = await SuffixConflictAsync(type, ct);
        if (conflict is not null) return conflict;

        _db.SampleTypes.Add(type);
        _audit.Record("sampleType.created", nameof(SampleType), type.Id, $"Sample type '{type.Name}' created.");
        await _db.SaveChangesAsync(ct);
        // The sample count is 0 because the type has just been created.
        return ToDto(type, 0);
    }

    /// <summary>Create a sample type pre-populated with the fields of a built-in template.</summary>
    public async Task<Result<SampleTypeDto>> CreateFromTemplateAsync(CreateFromTemplateRequest request, CancellationToken ct)
    {
        var accessError = Access.RequireWrite(_currentUser);
        if (accessError is not null) return accessError;

        // Template keys match ignoring case, so a request key "soil" finds a template keyed
        // "Soil".
        var template = _templates.GetTemplates().FirstOrDefault(
            t => string.Equals(t.Key, request.TemplateKey, StringComparison.OrdinalIgnoreCase));
        if (template is null) return Error.NotFound("template", request.TemplateKey);

        // A null, empty or whitespace-only name falls back to the template's own name.
        var name = string.IsNullOrWhiteSpace(request.Name) ? template.Name : request.Name;
        var type = new SampleType(name, $"ObvaTix {template.Name}", template.Icon);
        if (await NameExistsAsync(type.Name, null, ct))
            return Error.Conflict("sampleType.duplicate", $"A sample type named '{type.Name}' already exists.");

        foreach (var field in template.Fields)
        {
            // The fields only join the type's collection here. Adding the new type at the next
            // step hands the whole graph to EF Core, so the fields need no separate
            // SampleFields.Add.
            type.AddField(field.Name, field.FieldType, field.Options, field.DefaultValue, field.IsRequired);
        }

        _db.SampleTypes.Add(type);
        _audit.Record("sampleType.created", nameof(SampleType), type.Id,
            $"Sample type '{type.Name}' created from template '{template.Name}'.");
        await _db.SaveChangesAsync(ct);
        return ToDto(type, 0);
    }

    public async Task<Result<SampleTypeDto>> UpdateAsync(Guid id, SampleTypeRequest request, CancellationToken ct)
    {
        // Passing request.Version lets LoadForWriteAsync apply the optimistic concurrency check to
        // this update.
        var (type, error) = await LoadForWriteAsync(id, request.Version, ct);
        if (error is not null) return error;
        // The name is trimmed and null becomes empty for the check. Excluding this type's own id
        // means that keeping the name, or changing only its case, is not a conflict.
        var name = request.Name?.Trim() ?? string.Empty;
        if (await NameExistsAsync(name, id, ct))
            return Error.Conflict("sampleType.duplicate", $"A sample type named '{name}' already exists.");

        type!.Update(request.Name, request.Description, request.Icon);
        // A null suffix list leaves the current suffixes as they are.
        if (request.BarcodeSuffixes is not null)
        {
            type.SetBarcodeSuffixes(request.BarcodeSuffixes);
            var conflict = await SuffixConflictAsync(type, ct);
            // Returning here skips SaveChangesAsync, so the changes tracked in this call are not
            // saved by it.
            if (conflict is not null) return conflict;
        }
        _audit.Record("sampleType.updated", nameof(SampleType), id, $"Sample type '{type.Name}' updated.");
        await _db.SaveChangesAsync(ct);
        // Value! relies on the type still existing right after the save.
        return (await GetAsync(id, ct)).Value!;
    }

    public async Task<Result<SampleTypeDto>> SetArchivedAsync(Guid id, bool archived, CancellationToken ct)
    {
        // No version is passed, so archiving and restoring skip the concurrency check.
        var (type, error) = await LoadForWriteAsync(id, null, ct);
        if (error is not null) return error;
        if (archived) type!.Archive(); else type!.Restore();
        _audit.Record(archived ? "sampleType.archived" : "sampleType.restored", nameof(SampleType), id,
            $"Sample type '{type.Name}' {(archived ? "archived" : "restored")}.");
        await _db.SaveChangesAsync(ct);
        return (await GetAsync(id, ct)).Value!;
    }

    public async Task<Result> DeleteAsync(Guid id, CancellationToken ct)
    {
        // Deleting needs admin rights, not just write access.
        var accessError = Access.RequireAdmin(_currentUser);
        if (accessError is not null) return accessError;

        var type = await _db.SampleTypes.Include(t => t.Fields).FirstOrDefaultAsync(t => t.Id == id, ct);
        if (type is null) return Error.NotFound("sampleType", id);

        // Any sample blocks deletion, soft-deleted ones included, because no DeletedUtc filter is
        // applied here.
        if (await _db.Samples.AnyAsync(s => s.SampleTypeId == id, ct))
            return Error.Conflict("sampleType.in_use", "The sample type has samples; archive it instead.");

        if (await _db.ImportJobs.AnyAsync(j => j.SampleTypeId == id, ct))
            await _db.ImportJobs.Where(j => j.SampleTypeId == id).ExecuteDeleteAsync(ct);

        _db.SampleTypes.Remove(type);
        _audit.Record("sampleType.deleted", nameof(SampleType), id, $"Sample type '{type.Name}' deleted.");
        await _db.SaveChangesAsync(ct);
        return Result.Success();
    }

    public async Task<Result<SampleTypeDto>> AddFieldAsync(Guid typeId, FieldRequest request, CancellationToken ct)
    {
        var (type, error) = await LoadForWriteAsync(typeId, null, ct);
        if (error is not null) return error;

        var field = type!.AddField(request.Name, request.FieldType, request.Options, request.DefaultValue, request.IsRequired);
        // The type is already tracked, so the new child field is also added to its set to be
        // inserted.
        _db.SampleFields.Add(field);
        _audit.Record("sampleType.field_added", nameof(SampleType), typeId,
            $"Field '{field.Name}' ({field.FieldType}) added to '{type.Name}'.");
        await _db.SaveChangesAsync(ct);
        return (await GetAsync(typeId, ct)).Value!;
    }

    public async Task<Result<SampleTypeDto>> UpdateFieldAsync(
        Guid typeId, Guid fieldId, FieldRequest request, CancellationToken ct)
    {
        var (type, error) = await LoadForWriteAsync(typeId, null, ct);
        if (error is not null) return error;

        var existing = type!.GetField(fieldId);
        // A type change is refused only when four things hold: the type differs, values exist, the
        // new type is not Text or TextArea, and the user is not an admin. The values query runs
        // only when the type changed. For example, a non-admin changing a field with values from
        // Number to Date is refused, but Number to Text is allowed.
        var typeChanged = existing.FieldType != request.FieldType;
        if (typeChanged && await _db.SampleFieldValues.AnyAsync(v => v.FieldDefinitionId == fieldId, ct)
            && request.FieldType is not (FieldType.Text or FieldType.TextArea)
            && !Access.IsAdmin(_currentUser))
        {
            return Error.Conflict("field.type_change_in_use",
                "The field has values; only administrators may change it to a non-text type.");
        }

        type.UpdateField(fieldId, request.Name, request.FieldType, request.Options,
                         request.DefaultValue, request.IsRequired, request.IsActive);
        _audit.Record("sampleType.field_updated", nameof(SampleType), typeId,
            $"Field '{request.Name}' of '{type.Name}' updated.", request);
        await _db.SaveChangesAsync(ct);
        return (await GetAsync(typeId, ct)).Value!;
    }

    public async Task<Result<SampleTypeDto>> DeleteFieldAsync(Guid typeId, Guid fieldId, CancellationToken ct)
    {
        var (type, error) = await LoadForWriteAsync(typeId, null, ct);
        if (error is not null) return error;

        var field = type!.GetField(fieldId);
        var values = await _db.SampleFieldValues.CountAsync(v => v.FieldDefinitionId == fieldId, ct);
        // Non-admins can delete only fields with no values. An admin's delete also removes every
        // stored value for the field.
        if (values > 0 && !Access.IsAdmin(_currentUser))
            return Error.Conflict("field.in_use", $"The field has {values} value(s); deactivate it or ask an administrator to delete it.");

        // The bulk delete of values and the SaveChangesAsync share one transaction, which is
        // committed only after both have run.
        await using var tx = await _db.BeginTransactionAsync(ct);
        await _db.SampleFieldValues.Where(v => v.FieldDefinitionId == fieldId).ExecuteDeleteAsync(ct);
        type.RemoveField(fieldId);
        // As well as leaving the type's collection, the field is marked deleted in the context so
        // its row is removed.
        _db.SampleFields.Remove(field);
        _audit.Record("sampleType.field_deleted", nameof(SampleType), typeId,
            $"Field '{field.Name}' deleted from '{type.Name}' ({values} value(s) removed).");
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return (await GetAsync(typeId, ct)).Value!;
    }

    public async Task<Result<SampleTypeDto>> ReorderFieldsAsync(
        Guid typeId, ReorderFieldsRequest request, CancellationToken ct)
    {
        var (type, error) = await LoadForWriteAsync(typeId, null, ct);
        if (error is not null) return error;
        // This records no audit entry and does no version check.
        type!.ReorderFields(request.FieldIds);
        await _db.SaveChangesAsync(ct);
        return (await GetAsync(typeId, ct)).Value!;
    }

    /// <summary>
    /// Exactly one element of the returned pair is non-null. The type is loaded tracked, with its
    /// fields, so callers can change it and save.
    /// </summary>
    private async Task<(SampleType? Type, Error? Error)> LoadForWriteAsync(Guid id, long? version, CancellationToken ct)
    {
        var accessError = Access.RequireWrite(_currentUser);
        if (accessError is not null) return (null, accessError);

        var type = await _db.SampleTypes.Include(t => t.Fields).FirstOrDefaultAsync(t => t.Id == id, ct);
        if (type is null) return (null, Error.NotFound("sampleType", id));
        // The version is checked only when one is given, which in this class happens only in
        // UpdateAsync.
        if (version is not null) _db.ExpectVersion(type, version.Value);
        return (type, null);
    }

    private Task<bool> NameExistsAsync(string name, Guid? exceptId, CancellationToken ct)
    {
        // Both sides are lowercased, so "Soil" clashes with an existing "SOIL". When exceptId is
        // null, every type counts.
        var lower = name.ToLower();
        return _db.SampleTypes.AnyAsync(t => t.Name.ToLower() == lower && t.Id != exceptId, ct);
    }

    public static FieldDefinitionDto ToDto(SampleFieldDefinition f) =>
        new(f.Id, f.Name, f.FieldType, f.Options, f.DefaultValue, f.IsRequired, f.IsActive, f.DisplayOrder);

    /// <summary>
    /// Fields are mapped in OrderedFields order, and the sample count comes from the caller.
    /// </summary>
    public static SampleTypeDto ToDto(SampleType t, int sampleCount) =>
        new(t.Id, t.Name, t.Description, t.Icon, t.IsArchived, sampleCount,
            t.OrderedFields.Select(ToDto).ToList(), t.Version, t.BarcodeSuffixList);

    /// <summary>
    /// Returns a conflict when any other sample type already uses one of this type's barcode suffixes.
    /// </summary>
    private async Task<Error?> SuffixConflictAsync(SampleType type, CancellationToken ct)
    {
        var own = type.BarcodeSuffixList;
        // A type with no suffixes can never conflict.
        if (own.Count == 0) return null;

        // This loads the name and the raw suffix string of every other type that has suffixes, and
        // compares them in memory.
        var others = await _db.SampleTypes.AsNoTracking()
            .Where(t => t.Id != type.Id && t.BarcodeSuffixes != null)
            .Select(t => new { t.Name, t.BarcodeSuffixes })
            .ToListAsync(ct);

        foreach (var other in others)
        {
            // The stored string is split on ';' and compared exactly, case included. For example,
            // own ["A","B"] against "B;C" gives the clash ["B"]. Only the first type that clashes
            // is reported.
            var clash = other.BarcodeSuffixes!.Split(';').Intersect(own).ToList();
            if (clash.Count > 0)
                return Error.Conflict("sampleType.suffix_duplicate",
                    $"Letter(s) {string.Join(", ", clash)} already belong to sample type '{other.Name}'.");
        }
        return null;
    }
}
