/*
 * Serves the audit trail to administrators, either as a filtered, paged list or as a CSV download.
 * Both entry points first call Access.RequireAdmin and return its failure as is. They then share
 * one untracked query built by Filter, so the same AuditQuery narrows the list and the export
 * alike. Listing counts the filtered rows before taking a page. Export loads up to the newest
 * 100,000 rows and writes them through CsvWriter as UTF-8 with a byte-order mark.
 */
using ObvaTix.Application.Abstractions;
using ObvaTix.Application.Common;
using Microsoft.EntityFrameworkCore;

namespace ObvaTix.Application.Audit;

/// <summary>An audit event, projected for reporting.</summary>
public sealed record AuditEventDto(
    Guid Id,
    DateTime OccurredUtc,
    Guid? UserId,
    string UserName,
    string Action,
    string EntityType,
    string? EntityId,
    string Summary,
    string? Details,
    string? IpAddress,
    bool Succeeded);

/// <summary>Filters for the audit report.</summary>
public sealed record AuditQuery(
    DateTime? From = null,
    DateTime? To = null,
    Guid? UserId = null,
    string? Action = null,
    string? EntityType = null,
    string? EntityId = null,
    bool? Succeeded = null,
    string? Search = null);

/// <summary>Reads the application audit trail. Administrators only.</summary>
public sealed class AuditQueryService
{
    private readonly IObvaTixDbContext db;
    private readonly ICurrentUser currentUser;

    public AuditQueryService(IObvaTixDbContext db, ICurrentUser currentUser)
    {
        this.db = db;
        this.currentUser = currentUser;
    }

    public async Task<Result<PagedResult<AuditEventDto>>> ListAsync(
        AuditQuery query, PageRequest page, CancellationToken ct)
    {
        var denied = Access.RequireAdmin(currentUser);
        if (denied is not null)
        {
            return denied;
        }

        var q = Filter(query);
        // The count covers the whole filtered set, not just the page, so the caller can work out
        // how many pages exist. Ordering by Id after OccurredUtc gives events that share a
        // timestamp a fixed order, so paging neither repeats nor skips them.
        var total = await q.CountAsync(ct);
        var items = await q.OrderByDescending(e => e.OccurredUtc).ThenByDescending(e => e.Id)
            .Skip(page.Skip).Take(page.SafePageSize)
            .Select(e => new AuditEventDto(
                e.Id, e.OccurredUtc, e.UserId, e.UserName, e.Action, e.EntityType,
                e.EntityId, e.Summary, e.Details, e.IpAddress, e.Succeeded))
            .ToListAsync(ct);
        return new PagedResult<AuditEventDto>(items, page.SafePage, page.SafePageSize, total);
    }

    /// <summary>The trail as CSV. Capped at 100,000 rows - export narrower filters.</summary>
    public async Task<Result<DataExchange.FileResultDto>> ExportAsync(
        AuditQuery query, CancellationToken ct)
    {
        var denied = Access.RequireAdmin(currentUser);
        if (denied is not null)
        {
            return denied;
        }

        // Ordering comes before Take, so when more rows match, the newest 100,000 are kept and the
        // oldest are dropped.
        var rows = await Filter(query).OrderByDescending(e => e.OccurredUtc)
            .Take(100_000).ToListAsync(ct);
        var csv = new CsvWriter(',', true);
        csv.Row([
            "occurred (UTC)", "user", "action", "entity type", "entity id",
            "summary", "succeeded", "ip",
        ]);
        foreach (var e in rows)
        {
            // Invariant culture keeps the timestamp text the same whatever the server's regional
            // settings are. Details and the event Id are not written to the CSV.
            csv.Row([
                e.OccurredUtc.ToString("yyyy-MM-dd HH:mm:ss",
                    System.Globalization.CultureInfo.InvariantCulture),
                e.UserName, e.Action, e.EntityType, e.EntityId, e.Summary,
                e.Succeeded ? "yes" : "no", e.IpAddress,
            ]);
        }

        return new DataExchange.FileResultDto(
            "audit.csv", "text/csv; charset=utf-8", csv.ToUtf8WithBom());
    }

    private IQueryable<Domain.Audit.AuditEvent> Filter(AuditQuery query)
    {
        IQueryable<Domain.Audit.AuditEvent> q = db.AuditEvents.AsNoTracking();
        // From and To are both inclusive, and a null leaves that side of the range open.
        if (query.From is { } from)
        {
            q = q.Where(e => e.OccurredUtc >= from);
        }

        if (query.To is { } to)
        {
            q = q.Where(e => e.OccurredUtc <= to);
        }

        if (query.UserId is { } user)
        {
            q = q.Where(e => e.UserId == user);
        }

        // Text filters that are null, empty or whitespace are ignored, not matched against empty
        // values.
        if (!string.IsNullOrWhiteSpace(query.Action))
        {
            // Prefix match, so 'sample.' picks up the whole sample family.
            q = q.Where(e => e.Action.StartsWith(query.Action));
        }

        if (!string.IsNullOrWhiteSpace(query.EntityType))
        {
            q = q.Where(e => e.EntityType == query.EntityType);
        }

        if (!string.IsNullOrWhiteSpace(query.EntityId))
        {
            q = q.Where(e => e.EntityId == query.EntityId);
        }

        if (query.Succeeded is { } ok)
        {
            q = q.Where(e => e.Succeeded == ok);
        }

        // The search is trimmed and lowered, and then matched as a substring of either the summary
        // or the user name. For example, " Freezer " becomes "freezer", which matches a summary of
        // "Freezer A moved".
        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            // Provider-safe: LOWER not ILIKE.
            var s = query.Search.Trim().ToLower();
            q = q.Where(e =>
                (e.Summary != null && e.Summary.ToLower().Contains(s))
                || e.UserName.ToLower().Contains(s));
        }

        return q;
    }
}
