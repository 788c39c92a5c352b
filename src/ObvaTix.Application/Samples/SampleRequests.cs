using ObvaTix.Domain.Samples;

namespace ObvaTix.Application.Samples;

/// <summary>
/// بدنهٔ کامل ویرایش یک نمونه.
/// <paramref name="Fields"/> = null یعنی دست‌نخورده؛ اگر داده شود، جایگزینی کلی.
/// <paramref name="Version"/> = null یعنی LWW؛ مقدار معتبر بدون برخورد = پذیرش؛ با برخورد = Conflict.
/// </summary>
public sealed record UpdateSampleRequest(
    string Name,
    string Description,
    string Barcode,
    bool IsPrivate,
    IReadOnlyDictionary<Guid, string>? Fields = null,
    long? Version = null,
    TicketDataDto? Ticket = null);

/// <summary>افزودن جایگذاری در یک جا با چند موقعیت (گروهی).</summary>
public sealed record AddPlacementsRequest(Guid BoxId, IReadOnlyList<int> Positions);

/// <summary>انتقال یک جایگذاری به جای هدف.</summary>
public sealed record MoveItem(Guid PlacementId, Guid TargetBoxId, int TargetPosition);

/// <summary>انتقال گروهی چند جایگذاری.</summary>
public sealed record MovePlacementsRequest(IReadOnlyList<MoveItem> Moves);

/// <summary>حذف جایگذاری/جایگذاری‌ها از جا(ها).</summary>
public sealed record RemovePlacementsRequest(IReadOnlyList<Guid> PlacementIds);

/// <summary>
/// کپی یک نمونه در جای داده‌شده با موقعیت‌های داده‌شده و نام اختیاری.
/// </summary>
public sealed record DuplicateSampleRequest(
    Guid? BoxId,
    IReadOnlyList<int> Positions,
    string? Name = null);

/// <summary>انتقال گروهی مالکیت نمونه‌ها به کاربر دیگر.</summary>
public sealed record TransferSamplesRequest(IReadOnlyList<Guid> SampleIds, Guid ToUserId);

/// <summary>نتیجهٔ عملیات گروهی: شمار تأثیرپذیر و هشدارها.</summary>
public sealed record BulkResultDto(int Affected, IReadOnlyList<string> Warnings);
