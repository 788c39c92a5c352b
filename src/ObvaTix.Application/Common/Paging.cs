namespace ObvaTix.Application.Common;

/// <summary>
/// A requested page, numbered from 1. The Safe values are what queries use: a page below 1 reads
/// as 1 and the size is forced into 1..<see cref="MaxPageSize"/>.
/// </summary>
public sealed record PageRequest(int Page, int PageSize)
{
    public const int MaxPageSize = 200;

    public int SafePage => Math.Max(1, Page);

    public int SafePageSize => Math.Clamp(PageSize, 1, MaxPageSize);

    /// <summary>Rows before this page; capped so a huge page number cannot overflow.</summary>
    public int Skip => (int)Math.Min((long)(SafePage - 1) * SafePageSize, int.MaxValue);
}

/// <summary>One page of a listing, with the total count of the whole filtered set.</summary>
public sealed record PagedResult<T>(IReadOnlyList<T> Items, int Page, int PageSize, int TotalCount);
