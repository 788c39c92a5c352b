using System.Globalization;
using ObvaTix.Application.Abstractions;
using ObvaTix.Application.Common;
using ObvaTix.Domain.Common;
using ObvaTix.Domain.Printing;
using ObvaTix.Domain.Samples;
using ObvaTix.Domain.Storage;
using ObvaTix.Application.Storage;
using ObvaTix.Domain.Users;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace ObvaTix.Application.Samples;

/// <summary>
/// Samples are ERP entities: they have a number, an owner (a user), and a history; their custom
/// fields are defined by their sample type.
///
/// Two rules keep data consistent:
///
/// * Every change goes through this service, inside a transaction, and writes a movement / history
///   row. The domain methods (<see cref="Sample.AddPlacement"/>, <see cref="SamplePlacement.MoveTo"/>) keep
///   the in-memory graph consistent; the machinery here decides which database rows to add.
/// * Anything that must not be lost under concurrency is checked against the database, not against
///   what happens to be loaded: barcode uniqueness, position occupancy, and
///   <see cref="IObvaTixDbContext.ExpectVersion{TEntity}"/>.
/// </summary>
public sealed class SampleService
{
    private readonly IObvaTixDbContext _db;
    private readonly ICurrentUser _currentUser;
    private readonly IClock _clock;
    private readonly IAuditLog _audit;
    private readonly LocationResolver _locations;
    private readonly StudyService _studies;
    private readonly SampleOptions _options;

    public SampleService(IObvaTixDbContext db, ICurrentUser currentUser, IClock clock, IAuditLog audit,
        LocationResolver locations, StudyService studies, IOptions<SampleOptions> sampleOptions)
    {
        _db = db;
        _currentUser = currentUser;
        _clock = clock;
        _audit = audit;
        _locations = locations;
        _studies = studies;
        _options = sampleOptions.Value;
    }

    // --- Queries --------------------------------------------------------------------------------

    public async Task<PagedResult<SampleSummaryDto>> ListAsync(SampleQuery query, PageRequest page, CancellationToken ct)
    {
        var q = BuildQuery(query);
        var total = await q.CountAsync(ct);
        // The count is taken before paging, so the total reflects every match and not just this
        // page.
        var items = await ApplySort(q, query.Sort).Skip(page.Skip).Take(page.SafePageSize).ToListAsync(ct);
        return new PagedResult<SampleSummaryDto>(await ToSummariesAsync(items, ct), page.SafePage, page.SafePageSize, total);
    }

    /// <summary>
    /// Quick search, what a sample freezer needs: scan a barcode, read a patient number off a
    /// tube, jump to sample #12345. Tries the precise matches first — exact barcode, exact patient
    /// number, exact sample number — and falls back to the filtered list only when those find
    /// nothing, so scanning keeps its speed and browsing keeps its reach.
    /// </summary>
    public async Task<QuickSearchResultDto> QuickSearchAsync(string? text, int limit, CancellationToken ct)
    {
        var term = (text ?? string.Empty).Trim();
        // The limit is forced into 1..100. Zero or a negative value returns one hit, and a huge
        // value returns 100.
        limit = Math.Clamp(limit, 1, 100);
        if (term.Length == 0)
            return new QuickSearchResultDto(term, false, 0, Array.Empty<SampleSummaryDto>());

        // Both sides are lower-cased, so the barcode match ignores case and is otherwise exact.
        var lower = term.ToLower();

        var byBarcode = await _db.Samples.AsNoTracking()
            .Where(s => s.DeletedUtc == null && s.Barcode != null && s.Barcode.ToLower() == lower)
            .OrderBy(s => s.SampleNumber)
            .Take(limit)
            .ToListAsync(ct);
        if (byBarcode.Count > 0)
            return new QuickSearchResultDto(term, true, byBarcode.Count, await ToSummariesAsync(byBarcode, ct));

        // Six digits are also tried as a barcode prefix, so tubes whose barcode begins with the
        // patient number are found too.
        if (IsPatientNumber(term))
        {
            // Unique when well managed; if it is not, every sample of that patient is exactly what
            // a freezer operator wants to see.
            var byPatient = await _db.Samples.AsNoTracking()
                .Where(s => s.DeletedUtc == null && (s.PatientNumber == term || s.Barcode != null && s.Barcode.StartsWith(term)))
                .OrderBy(s => s.Barcode).ThenBy(s => s.SampleNumber)
                .Take(limit)
                .ToListAsync(ct);
            if (byPatient.Count > 0)
                return new QuickSearchResultDto(term, false, byPatient.Count, await ToSummariesAsync(byPatient, ct));
        }

        // NumberStyles.None accepts digits only, with no sign, spaces or separators. "#12345"
        // gives 12345, while "-5" or "12 345" do not parse and fall through.
        if (long.TryParse(term.TrimStart('#'), NumberStyles.None, CultureInfo.InvariantCulture, out var number))
        {
            var byNumber = await _db.Samples.AsNoTracking()
                .Where(s => s.DeletedUtc == null && s.SampleNumber == number)
                .ToListAsync(ct);
            if (byNumber.Count > 0)
                return new QuickSearchResultDto(term, true, byNumber.Count, await ToSummariesAsync(byNumber, ct));
        }

        // No exact hit anywhere: the usual search (substring over the ticket too), so a name or a
        // partial barcode still finds something.
        var fallback = await ListAsync(new SampleQuery(Q: term), new PageRequest(1, limit), ct);
        // TotalCount is the size of the full fallback match. Items holds at most limit entries, so
        // the two can differ.
        return new QuickSearchResultDto(term, false, fallback.TotalCount, fallback.Items);
    }

    public async Task<Result<SampleDetailDto>> GetAsync(Guid id, CancellationToken ct)
    {
        var sample = await _db.Samples.AsNoTracking()
            .Include(s => s.FieldValues)
            .Include(s => s.Placements)
            .FirstOrDefaultAsync(s => s.Id == id, ct);
        if (sample is null)
            return Error.NotFound("sample", id);

        // FirstAsync throws rather than returning NotFound if the sample's type row is gone. Every
        // sample is expected to reference an existing type.
        var type = await _db.SampleTypes.AsNoTracking().Include(t => t.Fields).FirstAsync(t => t.Id == sample.SampleTypeId, ct);
        // A sample without a creator contributes Guid.Empty. That id matches no user, and the
        // lookup below simply misses it.
        var userIds = sample.Placements.Select(p => p.PlacedById).Append(sample.OwnerId).Append(sample.CreatedById ?? Guid.Empty).Distinct().ToList();
        var users = await _db.Users.AsNoTracking().Where(u => userIds.Contains(u.Id)).ToDictionaryAsync(u => u.Id, u => u.UserName, ct);

        // Warm the box description cache in one query instead of one per position.
        await _locations.PrimeAsync(sample.Placements.Select(p => p.BoxId), ct);

        // Private samples: the ticket and the custom fields stay with those allowed to see them.
        // Everyone can see that the sample exists.
        var seeFields = Access.CanSeeFields(_currentUser, sample.OwnerId, sample.IsPrivate);

        var ticket = seeFields ? ToTicket(sample) : null;
        var fields = seeFields
            ? type.OrderedFields.Select(f => new FieldValueDto(f.Id, f.Name, f.FieldType, sample.GetFieldValue(f.Id))).ToList()
            : [];

        // This ordering matches the one in ToSummariesAsync. The first placement shown here is
        // then the same one a summary describes.
        var placements = sample.Placements
            .OrderBy(p => p.PlacedUtc).ThenBy(p => p.BoxId).ThenBy(p => p.Position)
            .Select(p => new PlacementDto(p.Id, p.BoxId, p.Position, p.PlacedById, users.GetValueOrDefault(p.PlacedById) ?? "(unknown)", p.PlacedUtc, _locations.Describe(p.BoxId, p.Position), Access.CanRemove(_currentUser, sample, p)))
            .ToList();

        return new SampleDetailDto(
            sample.Id, sample.SampleNumber, sample.Name, sample.Description, sample.Barcode,
            sample.SampleTypeId, type.Name, type.Icon,
            sample.OwnerId, users.GetValueOrDefault(sample.OwnerId) ?? "(unknown)",
            sample.IsPrivate, sample.IsDeleted, !seeFields,
            fields, placements,
            Access.CanModify(_currentUser, sample) && !sample.IsDeleted,
            sample.CreatedUtc, sample.CreatedById is { } cb ? users.GetValueOrDefault(cb) : null, sample.UpdatedUtc,
            sample.Version, ticket);
    }

    /// <summary>Movement history, newest first.</summary>
    public async Task<Result<IReadOnlyList<MovementDto>>> GetHistoryAsync(Guid id, CancellationToken ct)
    {
        if (!await _db.Samples.AsNoTracking().AnyAsync(s => s.Id == id, ct))
            return Error.NotFound("sample", id);

        var movements = await _db.SampleMovements.AsNoTracking()
            .Where(m => m.SampleId == id)
            .OrderByDescending(m => m.OccurredUtc)
            .ToListAsync(ct);

        var userIds = movements.Where(m => m.UserId.HasValue).Select(m => m.UserId!.Value).Distinct().ToList();
        var users = await _db.Users.AsNoTracking().Where(u => userIds.Contains(u.Id)).ToDictionaryAsync(u => u.Id, u => u.UserName, ct);

        return movements.Select(m => new MovementDto(m.Id, m.Kind, m.FromBoxId, m.FromPosition, m.FromLocation, m.ToBoxId, m.ToPosition, m.ToLocation, m.UserId, m.UserId is { } u ? users.GetValueOrDefault(u) : null, m.OccurredUtc, m.Note)).ToList();
    }

    // --- Create / update / delete ----------------------------------------------------------------

    public async Task<Result<SampleDetailDto>> CreateAsync(CreateSampleRequest request, CancellationToken ct)
    {
        if (Access.RequireWrite(_currentUser) is { } denied)
            return denied;

        var type = await _db.SampleTypes
            .Include(t => t.Fields)
            .FirstOrDefaultAsync(t => t.Id == request.SampleTypeId, ct);
        if (type is null || type.IsArchived)
            return Error.Validation("sampleTypeId.invalid", "Choose an existing, non-archived sample type.");

        // Who owns what: anyone creates samples for themselves. Administrators may create one on
        // somebody else's behalf.
        var ownerId = _currentUser.UserId;
        if (request.OwnerId is { } requestedOwner && requestedOwner != ownerId)
        {
            if (!Access.IsAdmin(_currentUser))
                return Error.Forbidden("Only administrators can create samples on behalf of another user.");
            // Inactive or unknown users cannot receive samples.
            var ownerIsActive = await _db.Users.AnyAsync(u => u.Id == requestedOwner && u.IsActive, ct);
            if (!ownerIsActive)
                return Error.Validation("ownerId.invalid", "The owner must be an active user.");
            ownerId = requestedOwner;
        }

        var positions = (request.Positions ?? []).ToList();
        // Positions mean nothing without a box. A box alone is accepted and simply places nothing.
        if (positions.Count > 0 && request.BoxId is null)
            return Error.Validation("boxId.required", "A box is required when positions are given.");

        // The transaction opens before the barcode and number are taken. The sequence advance, the
        // uniqueness check and the insert then commit or vanish together.
        await using var tx = await _db.BeginTransactionAsync(ct);

        // The barcode is assigned under the same roof as the insert below: what the dialog showed
        // when it opened was only ever a suggestion, two samples created at the same instant could
        // be handed the same one, and the unique index would then refuse one of them — for a reason
        // that never came from the user.
        string? barcode;
        if (string.IsNullOrWhiteSpace(request.Barcode))
        {
            barcode = await TakeAutoBarcodeAsync(ct);
        }
        else
        {
            barcode = request.Barcode.Trim();
            if (await BarcodeConflictAsync(barcode, exceptId: null, ct) is { } taken)
                return taken;
        }

        // The number is drawn from the database maximum inside the transaction, after the barcode.
        var number = await NextSampleNumberAsync(ct);
        var sample = new Sample(number, type.Id, ownerId, request.Name, request.Description, barcode, request.IsPrivate);

        var ticket = request.Ticket;
        sample.UpdateTicket(ticket?.PatientNumber, ticket?.Document, ticket?.BirthDate, ticket?.ReferringHospital, ticket?.ReceptionDate, ticket?.Sector, ticket?.Studies);
        await _studies.EnsureCatalogAsync(sample.StudyList, ct);

        if (ApplyFields(sample, type, request.Fields, isNew: true) is { } fieldError)
            return fieldError;

        // The sample is added before PlaceAsync so the placements and movements it adds refer to a
        // tracked sample. If placement fails, the transaction is disposed without commit.
        _db.Samples.Add(sample);

        // A box with no positions is ignored here. Positions with no box were already rejected
        // above.
        if (request.BoxId is { } boxId && positions.Count > 0)
        {
            if (await PlaceAsync(sample, boxId, positions, ct) is { } placeError)
                return placeError;
        }

        _audit.Record("sample.created", "Sample", sample.Id, $"Sample #{sample.SampleNumber} '{sample.Name}' created with {positions.Count} position(s).");
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return await GetAsync(sample.Id, ct);
    }

    public async Task<Result<SampleDetailDto>> UpdateAsync(Guid id, UpdateSampleRequest request, CancellationToken ct)
    {
        var (sample, error) = await LoadForModifyAsync(id, ct);
        if (error is not null)
            return error;

        // When the client sends the version it read, a concurrent edit between that read and this
        // save is detected on save. Without a version, the update applies unconditionally.
        if (request.Version is { } version)
            _db.ExpectVersion(sample!, version);

        var barcode = request.Barcode?.Trim();
        // Uniqueness is checked only when the barcode actually changes, compared ordinally. An
        // empty or whitespace barcode skips the check entirely.
        if (!string.IsNullOrEmpty(barcode) && !string.Equals(barcode, sample!.Barcode, StringComparison.Ordinal) &&
            await BarcodeConflictAsync(barcode, id, ct) is { } barcodeError)
            return barcodeError;

        var type = await _db.SampleTypes.Include(t => t.Fields).FirstAsync(t => t.Id == sample!.SampleTypeId, ct);

        // The snapshot is taken before UpdateDetails so the audit entry can show old and new
        // values side by side.
        var before = new
        {
            sample!.Name,
            sample.Description,
            sample.Barcode,
            sample.IsPrivate
        };

        sample!.UpdateDetails(request.Name, request.Description, barcode, request.IsPrivate);

        if (request.Ticket is { } ticket)
        {
            sample.UpdateTicket(ticket.PatientNumber, ticket.Document, ticket.BirthDate, ticket.ReferringHospital, ticket.ReceptionDate, ticket.Sector, ticket.Studies);
            await _studies.EnsureCatalogAsync(sample.StudyList, ct);
        }

        // Fields are applied only when the request carries a dictionary. A null dictionary leaves
        // every custom field untouched.
        if (request.Fields is { } fields && ApplyFields(sample, type, fields, isNew: false) is { } fieldError)
            return fieldError;

        _audit.Record("sample.updated", "Sample", sample.Id, $"Sample #{sample.SampleNumber} updated.",
            new { before, after = new { sample.Name, sample.Description, sample.Barcode, sample.IsPrivate }, changedFields = request.Fields?.Keys });
        await _db.SaveChangesAsync(ct);
        return await GetAsync(id, ct);
    }

    /// <summary>
    /// Soft delete. The sample is removed from its boxes (the positions become empty again) and
    /// stops showing up by default; the rows stay so the history survives.
    /// </summary>
    public async Task<Result> DeleteAsync(Guid id, CancellationToken ct)
    {
        var (sample, error) = await LoadForModifyAsync(id, ct);
        if (error is not null)
            return error;

        await using var tx = await _db.BeginTransactionAsync(ct);

        // One query primes every box description before the loop, where each placement is
        // described.
        await _locations.PrimeAsync(sample!.Placements.Select(p => p.BoxId), ct);
        var now = _clock.UtcNow;
        // ToList copies the placements because RemovePlacement changes the collection being
        // iterated.
        foreach (var placement in sample.Placements.ToList())
        {
            // The movement is written first, while the placement still names its box and position,
            // so the history records where the sample was.
            _db.SampleMovements.Add(new SampleMovement(sample.Id, MovementKind.Deleted, placement.BoxId, placement.Position,
                _locations.DescribeText(placement.BoxId, placement.Position), null, null, null, userId: _currentUser.UserId, occurredUtc: now));
            sample.RemovePlacement(placement);
            _db.SamplePlacements.Remove(placement);
        }

        // The same timestamp marks the deletion and every movement row it produced.
        sample.MarkDeleted(_currentUser.UserId, now);
        _audit.Record("sample.deleted", "Sample", sample.Id, $"Sample #{sample.SampleNumber} '{sample.Name}' deleted.");
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return Result.Success();
    }

    // --- Placements ------------------------------------------------------------------------------

    public async Task<Result<SampleDetailDto>> AddPlacementsAsync(Guid id, AddPlacementsRequest request, CancellationToken ct)
    {
        if (Access.RequireWrite(_currentUser) is { } denied)
            return denied;

        var sample = await _db.Samples.Include(s => s.Placements).FirstOrDefaultAsync(s => s.Id == id, ct);
        if (sample is null || sample.IsDeleted)
            return Error.NotFound("sample", id);

        await using var tx = await _db.BeginTransactionAsync(ct);
        if (await PlaceAsync(sample, request.BoxId, request.Positions ?? [], ct) is { } error)
            return error;

        _audit.Record("sample.placed", "Sample", sample.Id, $"Sample #{sample.SampleNumber} placed in {request.Positions?.Count ?? 0} position(s).", request);
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return await GetAsync(id, ct);
    }

    /// <summary>Taking samples out of storage, in bulk. Each removal is logged.</summary>
    public async Task<Result<BulkResultDto>> RemovePlacementsAsync(RemovePlacementsRequest request, CancellationToken ct)
    {
        if (Access.RequireWrite(_currentUser) is { } denied)
            return denied;

        // Duplicate ids are collapsed, so one placement selected twice counts once.
        var ids = (request.PlacementIds ?? []).Distinct().ToList();
        if (ids.Count == 0)
            return Error.Validation("placementIds.required", "Select at least one position.");

        var placements = await _db.SamplePlacements.Where(p => ids.Contains(p.Id)).ToListAsync(ct);
        var warnings = new List<string>();
        // Ids that no longer exist are not an error. They are reported as a warning, and the rest
        // are still removed.
        if (placements.Count < ids.Count)
            warnings.Add($"{ids.Count - placements.Count} selected position(s) had already been emptied.");

        // Authorization is evaluated for the entire batch before any mutation. If the second
        // sample turns out to belong to somebody else, nothing has been removed yet.
        var sampleIds = placements.Select(p => p.SampleId).Distinct().ToList();
        // Loaded as a dictionary keyed by sample id. Every placement found belongs to one of these
        // samples, so the indexer below is expected to hit.
        var owners = await _db.Samples.Where(s => sampleIds.Contains(s.Id)).ToDictionaryAsync(s => s.Id, ct);
        foreach (var p in placements)
            if (!Access.CanRemove(_currentUser, owners[p.SampleId], p))
                return Error.Forbidden($"You cannot remove sample #{owners[p.SampleId].SampleNumber}: only its owner, the user who placed it or an administrator can.");

        await using var tx = await _db.BeginTransactionAsync(ct);
        await _locations.PrimeAsync(placements.Select(p => p.BoxId), ct);
        var now = _clock.UtcNow;
        foreach (var placement in placements)
        {
            _db.SampleMovements.Add(new SampleMovement(placement.SampleId, MovementKind.Removed, placement.BoxId, placement.Position,
                _locations.DescribeText(placement.BoxId, placement.Position), null, null, null, userId: _currentUser.UserId, occurredUtc: now));
            _db.SamplePlacements.Remove(placement);
        }

        _audit.Record("sample.removed_from_box", "SamplePlacement", null, $"{placements.Count} position(s) emptied.", new { placementIds = placements.Select(p => new { p.Id, p.SampleId, p.BoxId, p.Position }) });
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return new BulkResultDto(placements.Count, warnings);
    }

    /// <summary>
    /// Moves a selection of samples from position to position. Several at once is the point: a
    /// freezer operator reorganises in bulk, with the same permission rule as taking samples out.
    /// </summary>
    public async Task<Result<BulkResultDto>> MoveAsync(MovePlacementsRequest request, CancellationToken ct)
    {
        if (Access.RequireWrite(_currentUser) is { } denied)
            return denied;

        var moves = request.Moves ?? [];
        if (moves.Count == 0)
            return Error.Validation("moves.required", "Nothing to move.");
        // Each placement may move once and each target may be used once. Two moves into the same
        // slot would otherwise both pass validation.
        if (moves.Select(m => m.PlacementId).Distinct().Count() != moves.Count ||
            moves.Select(m => (m.TargetBoxId, m.TargetPosition)).Distinct().Count() != moves.Count)
            return Error.Validation("moves.duplicate", "Each position can only be moved once and each target used once.");

        var placementIds = moves.Select(m => m.PlacementId).ToList();
        var placements = await _db.SamplePlacements.Where(p => placementIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id, ct);
        // A missing placement fails the whole batch. Unlike removal, a partial move is not carried
        // out.
        if (placements.Count != moves.Count)
            return Error.Conflict("placement.missing", "Some selected samples have already been moved or removed. Refresh and try again.");

        var sampleIds = placements.Values.Select(p => p.SampleId).Distinct().ToList();
        var owners = await _db.Samples.Where(s => sampleIds.Contains(s.Id)).ToDictionaryAsync(s => s.Id, ct);
        foreach (var p in placements.Values)
            if (!Access.CanRemove(_currentUser, owners[p.SampleId], p))
                return Error.Forbidden($"You cannot move sample #{owners[p.SampleId].SampleNumber}.");

        // Target validity, grouped by target box: usable, inside the grid, and empty.
        foreach (var grouped in moves.GroupBy(m => m.TargetBoxId))
        {
            // Occupancy is read from the database as it is now. A target still held by a placement
            // that moves away in this same batch counts as occupied, so swaps and shifts inside
            // one batch are refused.
            if (await ValidateTargetsAsync(grouped.Key, grouped.Select(m => m.TargetPosition).ToList(), ct) is { } error)
                return error;
        }

        await using var tx = await _db.BeginTransactionAsync(ct);
        await _locations.PrimeAsync(placements.Values.Select(p => p.BoxId).Concat(moves.Select(m => m.TargetBoxId)), ct);
        var now = _clock.UtcNow;

        foreach (var move in moves)
        {
            var placement = placements[move.PlacementId];
            // The origin is captured before MoveTo overwrites the placement's box and position.
            var from = _locations.DescribeText(placement.BoxId, placement.Position);
            var fromBox = placement.BoxId;
            var fromPosition = placement.Position;
            placement.MoveTo(move.TargetBoxId, move.TargetPosition, _currentUser.UserId, now);
            _db.SampleMovements.Add(new SampleMovement(placement.SampleId, MovementKind.Moved, fromBox, fromPosition, from,
                move.TargetBoxId, move.TargetPosition, _locations.DescribeText(move.TargetBoxId, move.TargetPosition), _currentUser.UserId, now));
        }

        _audit.Record("sample.moved", "SamplePlacement", null, $"{moves.Count} position(s) moved.", moves);
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return new BulkResultDto(moves.Count, Array.Empty<string>());
    }

    /// <summary>
    /// Creates a new sample by copying an existing one: same type, same description and, when the
    /// caller may see them, the same custom fields — owned by the caller, with a fresh number, its
    /// own barcode, and, when positions are given, its own physical place.
    /// </summary>
    public async Task<Result<SampleDetailDto>> DuplicateAsync(Guid id, DuplicateSampleRequest request, CancellationToken ct)
    {
        if (Access.RequireWrite(_currentUser) is { } denied)
            return denied;

        var source = await _db.Samples.AsNoTracking()
            .Include(s => s.FieldValues)
            .FirstOrDefaultAsync(s => s.Id == id, ct);
        if (source is null || source.IsDeleted)
            return Error.NotFound("sample", id);

        // An empty name becomes the source name plus "_Copy". The result is cut to 128 characters,
        // so a 126-character source name yields a name ending in "_C".
        var name = string.IsNullOrWhiteSpace(request.Name) ? source.Name + "_Copy" : request.Name.Trim();
        if (name.Length > Limits.SampleNameMax)
            name = name[..Limits.SampleNameMax];

        await using var tx = await _db.BeginTransactionAsync(ct);

        var number = await NextSampleNumberAsync(ct);
        // The copy always starts public and owned by the caller, with a freshly taken barcode.
        // That barcode is null when auto assignment is off.
        var copy = new Sample(number, source.SampleTypeId, _currentUser.UserId, name, source.Description, await TakeAutoBarcodeAsync(ct), isPrivate: false);
        var now = _clock.UtcNow;
        // Field values are copied only when the caller could read them on the source. Otherwise
        // the copy starts with none.
        if (Access.CanSeeFields(_currentUser, source.OwnerId, source.IsPrivate))
            foreach (var value in source.FieldValues)
                copy.ImportFieldValue(value.FieldDefinitionId, value.Value, _currentUser.UserId, now);

        _db.Samples.Add(copy);

        // Positions are optional for a copy. Without a box or with an empty list, the copy is
        // created unplaced.
        if (request.BoxId is { } boxId && request.Positions is { Count: > 0 } positions)
        {
            if (await PlaceAsync(copy, boxId, positions, ct) is { } error)
                return error;
        }

        _audit.Record("sample.duplicated", "Sample", copy.Id, $"Sample #{copy.SampleNumber} duplicated from #{source.SampleNumber}.");
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return await GetAsync(copy.Id, ct);
    }

    /// <summary>
    /// Transfer of ownership to another active user. It is logged.
    /// </summary>
    public async Task<Result<BulkResultDto>> TransferAsync(TransferSamplesRequest request, CancellationToken ct)
    {
        if (Access.RequireWrite(_currentUser) is { } denied)
            return denied;
        if (!await _db.Users.AnyAsync(u => u.Id == request.ToUserId && u.IsActive, ct))
            return Error.Validation("toUserId.invalid", "The new owner must be an active user.");

        var ids = (request.SampleIds ?? []).Distinct().ToList();
        // Soft-deleted samples are excluded. Any unknown or deleted id then makes the counts
        // differ, and the whole batch is refused.
        var samples = await _db.Samples.Where(s => ids.Contains(s.Id) && s.DeletedUtc == null).ToListAsync(ct);
        if (samples.Count != ids.Count)
            return Error.NotFound("sample");

        // Same rule as modification: the owner, or an administrator.
        if (samples.FirstOrDefault(s => !Access.CanModify(_currentUser, s)) is { } notYours)
            return Error.Forbidden($"You cannot transfer sample #{notYours.SampleNumber}.");

        // Ownership is checked for every sample before any changes hands, so the batch transfers
        // all or nothing.
        foreach (var sample in samples)
            sample.TransferOwnership(request.ToUserId);

        _audit.Record("sample.ownership_transferred", "Sample", null, $"{samples.Count} sample(s) transferred.",
            new { toUserId = request.ToUserId, sampleNumbers = samples.Select(s => s.SampleNumber) });
        await _db.SaveChangesAsync(ct);
        return new BulkResultDto(samples.Count, Array.Empty<string>());
    }

    // --- Helpers ---------------------------------------------------------------------------------

    /// <summary>The filter set shared by searches and by scope listings. Soft-deleted samples are
    /// included only on request and only for administrators.</summary>
    internal IQueryable<Sample> BuildQuery(SampleQuery query)
    {
        var q = _db.Samples.AsNoTracking();

        // Deleted samples show only when both conditions hold: the request asks for them and the
        // caller is an administrator.
        if (!query.IncludeDeleted || !Access.IsAdmin(_currentUser))
            q = q.Where(s => s.DeletedUtc == null);

        if (query.SampleTypeId is { } typeId)
            q = q.Where(s => s.SampleTypeId == typeId);

        if (query.OwnerId is { } ownerId)
            q = q.Where(s => s.OwnerId == ownerId);

        if (query.CreatedFrom is { } from)
        {
            // Dates arrive from the API as declared (a DateTime, possibly Unspecified); they are
            // normalised to UTC before being compared with the stored values.
            var utc = Guard.Utc(from);
            q = q.Where(s => s.CreatedUtc >= utc);
        }

        if (query.CreatedTo is { } to)
        {
            var utc = Guard.Utc(to);
            q = q.Where(s => s.CreatedUtc <= utc);
        }

        if (query.PlacedById is { } placedBy)
            q = q.Where(s => _db.SamplePlacements.Any(p => p.SampleId == s.Id && p.PlacedById == placedBy));

        if (query.BoxId is { } boxId)
            q = q.Where(s => _db.SamplePlacements.Any(p => p.SampleId == s.Id && p.BoxId == boxId));

        if (query.FreezerId is { } freezerId)
        {
            // Samples placed in a box of this freezer, narrowed to the storage path when one is given.
            var path = StoragePath.TryParse(query.Path, out var parsed) ? parsed! : StoragePath.Root;
            var boxIds = _db.Boxes.Where(b => b.FreezerId == freezerId);
            // Each level narrows the previous one, so depth 2 matches L1 and L2 together.
            if (path.Depth >= 1) boxIds = boxIds.Where(b => b.L1 == path.L1);
            if (path.Depth >= 2) boxIds = boxIds.Where(b => b.L2 == path.L2);
            if (path.Depth >= 3) boxIds = boxIds.Where(b => b.L3 == path.L3);
            if (path.Depth >= 4) boxIds = boxIds.Where(b => b.L4 == path.L4);
            if (path.Depth >= 5) boxIds = boxIds.Where(b => b.L5 == path.L5);
            q = q.Where(s => _db.SamplePlacements.Any(p => p.SampleId == s.Id && boxIds.Select(b => b.Id).Contains(p.BoxId)));
        }

        // True keeps samples with at least one placement, and false keeps those with none.
        if (query.InFreezer is { } inFreezer)
            q = inFreezer
                ? q.Where(s => _db.SamplePlacements.Any(p => p.SampleId == s.Id))
                : q.Where(s => !_db.SamplePlacements.Any(p => p.SampleId == s.Id));

        if (!string.IsNullOrWhiteSpace(query.Q))
        {
            var term = query.Q.Trim().ToLower();
            // The parse result is ignored on purpose. A failed parse leaves number at 0, and the
            // number > 0 guard below then keeps it out of the filter.
            long.TryParse(term.TrimStart('#'), NumberStyles.None, CultureInfo.InvariantCulture, out var number);
            // A term that reads as a date also matches custom field values holding that date in
            // the normalised ISO form.
            var isoDate = TryParseDate(term);

            // The rest of the ticket and the custom field values are searched only on samples the
            // caller may read: not private, their own, or any sample for an administrator.
            var me = _currentUser.IsAuthenticated ? _currentUser.UserId : Guid.Empty;
            var isAdmin = Access.IsAdmin(_currentUser);

            q = q.Where(s =>
                s.Name.ToLower().Contains(term) ||
                (s.Description != null && s.Description.ToLower().Contains(term)) ||
                (s.Barcode != null && s.Barcode.ToLower().Contains(term)) ||
                s.PatientNumber == term ||
                ((!s.IsPrivate || isAdmin || s.OwnerId == me) &&
                    ((s.PatientDocument != null && s.PatientDocument.ToLower().Contains(term)) ||
                     (s.ReferringHospital != null && s.ReferringHospital.ToLower().Contains(term)) ||
                     (s.Sector != null && s.Sector.ToLower().Contains(term)) ||
                     (s.StudyCodes != null && s.StudyCodes.ToLower().Contains(term)))) ||
                (number > 0 && s.SampleNumber == number) ||
                _db.SampleTypes.Any(t => t.Id == s.SampleTypeId && t.Name.ToLower().Contains(term)) ||
                _db.Users.Any(u => u.Id == s.OwnerId && u.UserName.ToLower().Contains(term)) ||
                ((!s.IsPrivate || isAdmin || s.OwnerId == me) &&
                    _db.SampleFieldValues.Any(v => v.SampleId == s.Id && (v.Value.ToLower().Contains(term) || (isoDate != null && v.Value == isoDate)))));
        }

        return q;
    }

    /// <summary>
    /// A missing sort means "-createdUtc", newest first. A key with no sign or with "+" sorts
    /// ascending. With "name", "-name" and "+name" the order is ascending, descending, ascending.
    /// An unknown key falls back to creation date in the direction its sign gives.
    /// </summary>
    private static IQueryable<Sample> ApplySort(IQueryable<Sample> q, string? sort) => (sort ?? "-createdUtc").TrimStart('-', '+').ToLowerInvariant() switch
    {
        "name" => sort?.StartsWith('-') ?? true ? q.OrderByDescending(s => s.Name).ThenByDescending(s => s.SampleNumber) : q.OrderBy(s => s.Name).ThenBy(s => s.SampleNumber),
        "barcode" => sort?.StartsWith('-') ?? true ? q.OrderByDescending(s => s.Barcode) : q.OrderBy(s => s.Barcode),
        "number" or "samplenumber" => sort?.StartsWith('-') ?? true ? q.OrderByDescending(s => s.SampleNumber) : q.OrderBy(s => s.SampleNumber),
        "updatedutc" => sort?.StartsWith('-') ?? true ? q.OrderByDescending(s => s.UpdatedUtc) : q.OrderBy(s => s.UpdatedUtc),
        _ => sort?.StartsWith('-') ?? true ? q.OrderByDescending(s => s.CreatedUtc).ThenByDescending(s => s.SampleNumber) : q.OrderBy(s => s.CreatedUtc).ThenBy(s => s.SampleNumber),
    };

    internal async Task<IReadOnlyList<SampleSummaryDto>> ToSummariesAsync(IReadOnlyList<Sample> samples, CancellationToken ct)
    {
        var ids = samples.Select(s => s.Id).ToList();
        var typeIds = samples.Select(s => s.SampleTypeId).Distinct().ToList();
        var ownerIds = samples.Select(s => s.OwnerId).Distinct().ToList();

        var types = await _db.SampleTypes.AsNoTracking().Where(t => typeIds.Contains(t.Id)).ToDictionaryAsync(t => t.Id, ct);
        var owners = await _db.Users.AsNoTracking().Where(u => ownerIds.Contains(u.Id)).ToDictionaryAsync(u => u.Id, u => u.UserName, ct);

        var placements = await _db.SamplePlacements.AsNoTracking().Where(p => ids.Contains(p.SampleId)).ToListAsync(ct);
        // Placements are grouped per sample in the same order as the detail view. The first
        // element is then the earliest placed.
        var bySample = placements.GroupBy(p => p.SampleId).ToDictionary(g => g.Key, g => g.OrderBy(p => p.PlacedUtc).ThenBy(p => p.BoxId).ThenBy(p => p.Position).ToList());
        await _locations.PrimeAsync(placements.Select(p => p.BoxId), ct);

        return samples.Select(s =>
        {
            var samplePlacements = bySample.GetValueOrDefault(s.Id); // null when the sample has no placement
            var first = samplePlacements?.FirstOrDefault();
            types.TryGetValue(s.SampleTypeId, out var type);
            return new SampleSummaryDto(s.Id, s.SampleNumber, s.Name, s.Description, s.Barcode, s.SampleTypeId, type?.Name ?? "(unknown)", type?.Icon,
                s.OwnerId, owners.GetValueOrDefault(s.OwnerId) ?? "(unknown)", s.IsPrivate, s.IsDeleted, s.CreatedUtc,
                samplePlacements?.Count ?? 0, first is null ? null : _locations.Describe(first.BoxId, first.Position),
                Access.CanSeeFields(_currentUser, s.OwnerId, s.IsPrivate) ? ToTicket(s) : null);
        }).ToList();
    }

    /// <summary>
    /// Loads the sample with its field values and placements and checks that the caller may
    /// modify it.
    /// </summary>
    private async Task<(Sample? Sample, Error? Error)> LoadForModifyAsync(Guid id, CancellationToken ct)
    {
        if (Access.RequireWrite(_currentUser) is { } denied)
            return (null, denied);

        var sample = await _db.Samples.Include(s => s.FieldValues).Include(s => s.Placements).FirstOrDefaultAsync(s => s.Id == id, ct);
        if (sample is null || sample.IsDeleted)
            return (null, Error.NotFound("sample", id));
        if (!Access.CanModify(_currentUser, sample))
            return (null, Error.Forbidden("Only the owner or an administrator can modify this sample."));
        return (sample, null);
    }

    /// <summary>Validates and applies the supplied custom field values. IDs of fields that do not
    /// belong to the type — whether it is an error in the client or maliciousness — are rejected.</summary>
    internal Error? ApplyFields(Sample sample, SampleType type, IReadOnlyDictionary<Guid, string?>? values, bool isNew)
    {
        var supplied = values ?? new Dictionary<Guid, string?>();
        var errors = new Dictionary<string, string[]>();

        // Ids of fields that belong to another type are collected as errors, not silently dropped.
        foreach (var id in supplied.Keys)
            if (type.Fields.All(f => f.Id != id))
                errors[id.ToString()] = ["The field does not belong to the sample type."];

        var now = _clock.UtcNow;
        foreach (var field in type.Fields)
        {
            var provided = supplied.TryGetValue(field.Id, out var raw);
            // Defaults apply only at creation. A default of null counts as not provided.
            if (!provided && isNew)
            {
                raw = field.DefaultValue;
                provided = raw is not null;
            }

            if (provided)
            {
                // An inactive field keeps the value it already holds; only a new value is refused.
                if (!field.IsActive && !string.IsNullOrWhiteSpace(raw) && raw != sample.GetFieldValue(field.Id))
                {
                    errors[field.Id.ToString()] = [$"Field '{field.Name}' is inactive."];
                    continue;
                }

                if (!field.TryNormalize(raw, out var normalized, out var reason))
                {
                    errors[field.Id.ToString()] = [$"{field.Name}: {reason}"];
                    continue;
                }

                // Required is enforced only while the field is active. An inactive required field
                // may be emptied.
                if (field.IsRequired && field.IsActive && normalized is null)
                {
                    errors[field.Id.ToString()] = [$"Field '{field.Name}' is required."];
                    continue;
                }

                sample.SetFieldValue(field, normalized, _currentUser.UserId, now);
            }
        }

        // Required fields missing at creation time. On update only what the client sends is
        // changed: a field that was empty before and is required now is caught the first time
        // somebody edits it.
        if (isNew)
        {
            // Fields that already carry an error are skipped, so each field reports one message.
            foreach (var field in type.Fields.Where(f => f.IsRequired && f.IsActive && sample.GetFieldValue(f.Id) is null && !errors.ContainsKey(f.Id.ToString())))
                errors[field.Id.ToString()] = [$"Field '{field.Name}' is required."];
        }

        return errors.Count == 0 ? null : Error.Validation("fields.invalid", "Some custom field values are invalid.", errors);
    }

    /// <summary>
    /// Places the sample into the given positions, one movement per position. Creation,
    /// duplication and explicit placement all end up here.
    /// </summary>
    private async Task<Error?> PlaceAsync(Sample sample, Guid boxId, IReadOnlyList<int> positions, CancellationToken ct)
    {
        // An empty list is rejected here, although callers may already guard against it.
        if (positions.Count == 0)
            return Error.Validation("positions.required", "Select at least one position.");

        if (await ValidateTargetsAsync(boxId, positions, ct) is { } targetError)
            return targetError;

        await _locations.PrimeAsync(new[] { boxId }, ct);
        var now = _clock.UtcNow;
        foreach (var position in positions)
        {
            var placement = sample.AddPlacement(boxId, position, _currentUser.UserId, now);
            _db.SamplePlacements.Add(placement);
            _db.SampleMovements.Add(new SampleMovement(sample.Id, MovementKind.Placed, null, null, null, boxId, position,
                _locations.DescribeText(boxId, position), _currentUser.UserId, now));
        }
        return null;
    }

    /// <summary>
    /// Validates a set of target positions in a box: no position twice, all existing and usable
    /// (<see cref="BoxType.IsUsable"/>), and none already occupied.
    /// </summary>
    private async Task<Error?> ValidateTargetsAsync(Guid boxId, IReadOnlyList<int> positions, CancellationToken ct)
    {
        // The same position twice would otherwise pass the occupancy check and create two
        // placements in one slot.
        if (positions.Distinct().Count() != positions.Count)
            return Error.Validation("positions.duplicate", "The same position was selected twice.");

        var box = await _db.Boxes.AsNoTracking().FirstOrDefaultAsync(b => b.Id == boxId, ct);
        if (box is null)
            return Error.NotFound("box", boxId);

        var type = await _db.BoxTypes.AsNoTracking().FirstAsync(t => t.Id == box.BoxTypeId, ct);

        // IsUsable covers both positions outside the grid and disabled positions.
        var invalid = positions.Where(p => !type.IsUsable(p)).ToList();
        if (invalid.Count > 0)
            return Error.Validation("positions.invalid", $"Position(s) {string.Join(", ", invalid.Select(p => SafeLabel(p, type, box)))} do not exist or are disabled in box type '{type.Name}'.");

        // Occupancy is read from the database and not from loaded entities, as the class rules
        // require.
        var occupied = await _db.SamplePlacements.AsNoTracking()
            .Where(p => p.BoxId == boxId && positions.Contains(p.Position))
            .Select(p => p.Position)
            .ToListAsync(ct);
        if (occupied.Count > 0)
            return Error.Conflict("positions.occupied", $"Position(s) {string.Join(", ", occupied.Select(p => BoxPositionFormatter.Format(p, type.Columns, box.Scheme)))} are not empty.");

        return null;
    }

    /// <summary>
    /// Negative positions are printed as raw numbers instead of being passed to the formatter.
    /// </summary>
    private static string SafeLabel(int position, BoxType type, Box box) =>
        position < 0 ? position.ToString(CultureInfo.InvariantCulture) : BoxPositionFormatter.Format(position, type.Columns, box.Scheme);

    internal async Task<long> NextSampleNumberAsync(CancellationToken ct)
    {
        var max = await _db.Samples.MaxAsync(s => (long?)s.SampleNumber, ct) ?? 0;
        // Staged but unsaved numbers inside the same transaction are counted too.
        return Math.Max(max, _db.Samples.Local.Where(s => s.SampleNumber > max).Select(s => s.SampleNumber).DefaultIfEmpty(0).Max()) + 1;
    }

    /// <summary>
    /// Takes the next free value from the default barcode sequence — consuming it, so the next one
    /// differs — and, when barcodes must be unique, skips values another sample already carries.
    /// <c>null</c> when auto assignment is off; throws when no free value is found.
    /// </summary>
    internal async Task<string?> TakeAutoBarcodeAsync(CancellationToken ct)
    {
        var sequence = await _db.BarcodeSequences.FirstOrDefaultAsync(s => s.Name == BarcodeSequence.DefaultName, ct);
        if (sequence is null || !sequence.AutoAssign)
            return null;

        // Bounded: the candidates move with the counter, so a free one shows up soon — unless the
        // whole space is taken, which is handled below.
        for (var guard = 0; guard < 1000; guard++)
        {
            // Take() advances the stored sequence. The consumed value is persisted only when the
            // surrounding transaction saves and commits.
            var candidate = sequence.Take();
            // When barcodes need not be unique, the first value is used unchecked. Barcodes of
            // soft-deleted samples do not count as taken, so a deleted sample's value can be
            // handed out again.
            if (!_options.RequireUniqueBarcodes || !await _db.Samples.AnyAsync(s => s.Barcode == candidate && s.DeletedUtc == null, ct))
                return candidate;
        }

        throw new DomainException("barcode.sequence_exhausted", "Could not find a free barcode; adjust the barcode sequence.");
    }

    private async Task<Error?> BarcodeConflictAsync(string barcode, Guid? exceptId, CancellationToken ct)
    {
        if (!_options.RequireUniqueBarcodes)
            return null;
        var otherNumber = await _db.Samples.AsNoTracking().Where(s => s.Barcode == barcode && s.DeletedUtc == null && s.Id != exceptId).Select(s => (long?)s.SampleNumber).FirstOrDefaultAsync(ct);
        return otherNumber is null ? null : Error.Conflict("barcode.duplicate", $"Barcode '{barcode}' is already used by sample #{otherNumber}.");
    }

    // --- Ticket helpers --------------------------------------------------------------------------

    private static TicketDataDto ToTicket(Sample s) => new(s.PatientNumber, s.PatientDocument, s.PatientBirthDate, s.ReferringHospital, s.ReceptionDate, s.Sector, s.StudyList);

    /// <summary>A patient number is exactly six digits.</summary>
    private static bool IsPatientNumber(string term) => term.Length == 6 && term.All(char.IsAsciiDigit);

    /// <summary>
    /// The normalised ISO date a search term stands for (accepted inputs are those of
    /// <see cref="SampleFieldDefinition.TryParseIsoDate"/>), or null when the term is not a date.
    /// </summary>
    private static string? TryParseDate(string term)
    {
        if (!SampleFieldDefinition.TryParseIsoDate(term, out var date))
            return null;
        // The invariant culture keeps the form "2024-03-07" whatever the server locale is.
        return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }
}
