/*
 * Manages the study catalogue and counts how many live samples use each study code. The counts are
 * built by splitting every live sample's semicolon-separated StudyCodes, and they feed both the
 * list view and the guards on renaming and deleting. Each change first passes an access gate, then
 * records an audit entry, then saves. EnsureCatalogAsync adds missing studies without saving, so
 * they persist with the caller's save.
 */
using System.Collections.Generic;
using System.Linq;
using ObvaTix.Application.Abstractions;
using ObvaTix.Application.Common;
using ObvaTix.Domain.Samples;
using Microsoft.EntityFrameworkCore;

namespace ObvaTix.Application.Samples;

/// <summary>
/// Use cases for the study catalogue. A study can only be deleted while nothing references it.
/// </summary>
public sealed class StudyService(IObvaTixDbContext db, ICurrentUser currentUser, IAuditLog audit)
{
    public async Task<IReadOnlyList<StudyDto>> ListAsync(CancellationToken ct)
    {
        var studies = await db.Studies.AsNoTracking().OrderBy(s => s.Code).ToListAsync(ct);
        // Studies with no sample referencing them are absent from the usage map and get 0 through
        // GetValueOrDefault.
        var usage = await UsageAsync(ct);
        return studies.Select(s => ToDto(s, usage.GetValueOrDefault(s.Code)))
            .ToList();
    }

    public async Task<Result<StudyDto>> CreateAsync(StudyRequest request, CancellationToken ct)
    {
        var gate = Access.RequireWrite(currentUser);
        if (gate is not null) return gate;

        // The duplicate check uses the code as the constructed Study holds it, not the raw request
        // code.
        var study = new Study(request.Code, request.Name);
        if (await db.Studies.AnyAsync(s => s.Code == study.Code, ct))
            return Error.Conflict("study.duplicate", $"A study with code '{study.Code}' already exists.");

        db.Studies.Add(study);
        audit.Record("study.created", "Study", study.Id, $"Study '{study.Code}' created.");
        await db.SaveChangesAsync(ct);
        // A study that was just created cannot be referenced by any sample yet, so its count is 0.
        return ToDto(study, 0);
    }

    public async Task<Result<StudyDto>> UpdateAsync(Guid id, StudyRequest request, CancellationToken ct)
    {
        var gate = Access.RequireWrite(currentUser);
        if (gate is not null) return gate;

        var study = await db.Studies.FirstOrDefaultAsync(s => s.Id == id, ct);
        if (study is null) return Error.NotFound("study", id);
        // The version check is applied only when the request carries a version.
        if (request.Version is { } v) db.ExpectVersion(study, v);

        var code = Study.NormalizeCode(request.Code);
        var usage = await UsageAsync(ct);
        // Samples link to a study only by its code text, so renaming a study that is in use would
        // leave those samples pointing at a code with no study.
        if (code != study.Code)
        {
            if (await db.Studies.AnyAsync(s => s.Code == code && s.Id != id, ct))
                return Error.Conflict("study.duplicate", $"A study with code '{code}' already exists.");
            if (usage.GetValueOrDefault(study.Code) > 0)
                return Error.Conflict("study.in_use", $"Study '{study.Code}' is used by samples; only its name can be changed.");
        }

        study.Update(code, request.Name);
        audit.Record("study.updated", "Study", study.Id, $"Study '{study.Code}' updated.");
        await db.SaveChangesAsync(ct);
        // The count is looked up under the code the study holds after the update.
        return ToDto(study, usage.GetValueOrDefault(study.Code));
    }

    public async Task<Result> DeleteAsync(Guid id, CancellationToken ct)
    {
        var gate = Access.RequireAdmin(currentUser);
        if (gate is not null) return gate;

        var study = await db.Studies.FirstOrDefaultAsync(s => s.Id == id, ct);
        if (study is null) return Error.NotFound("study", id);
        var usage = await UsageAsync(ct);
        // Deletion is refused when any live sample lists this code, whatever its case.
        if (usage.GetValueOrDefault(study.Code) > 0)
            return Error.Conflict("study.in_use", $"Study '{study.Code}' is used by samples and cannot be deleted.");

        db.Studies.Remove(study);
        audit.Record("study.deleted", "Study", id, $"Study '{study.Code}' deleted.");
        await db.SaveChangesAsync(ct);
        return Result.Success();
    }

    /// <summary>
    /// Makes every listed study exist in the catalogue, creating the missing ones.
    /// Nothing is saved here; the caller's save persists the new studies.
    /// </summary>
    internal async Task EnsureCatalogAsync(IReadOnlyList<string> codes, CancellationToken ct)
    {
        if (codes.Count == 0) return;
        var known = await db.Studies.Where(s => codes.Contains(s.Code)).Select(s => s.Code).ToListAsync(ct);
        // Local holds studies added to this context but not yet saved, so repeated calls before a
        // save do not add the same code twice. For codes ["A","b"], with "A" already stored and
        // "B" pending, nothing is added.
        var pending = db.Studies.Local.Select(s => s.Code);
        foreach (var code in codes.Except(known, StringComparer.OrdinalIgnoreCase).Except(pending, StringComparer.OrdinalIgnoreCase))
        {
            var study = new Study(code, null);
            db.Studies.Add(study);
            audit.Record("study.created", "Study", study.Id, $"Study '{study.Code}' added from a reception ticket.");
        }
    }

    /// <summary>How many live samples use each study code, compared case-insensitively.</summary>
    private async Task<Dictionary<string, int>> UsageAsync(CancellationToken ct)
    {
        var entries = await db.Samples.AsNoTracking()
            .Where(s => s.DeletedUtc == null && s.StudyCodes != null)
            .Select(s => s.StudyCodes!).ToListAsync(ct);
        // A sample that lists the same code twice counts twice: "X;x" gives X a count of 2,
        // because the grouping ignores case.
        return entries.SelectMany(l => l.Split(';'))
            .GroupBy(c => c, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The version is carried in the DTO so that a later update can send it back for the version
    /// check.
    /// </summary>
    private static StudyDto ToDto(Study s, int sampleCount) => new(s.Id, s.Code, s.Name, sampleCount, s.Version);
}
