/*
 * Records one sample location change as a row whose values the constructor sets once: it copies
 * the from/to box ids, positions and location texts, shortening each text to its limit, and no
 * member changes them afterwards.
 */
using ObvaTix.Domain.Common;

namespace ObvaTix.Domain.Samples;

/// <summary>
/// Append-only audit of one sample location change.
/// From/To locations are snapshot strings (<c>[BOX] pos</c> or free text), so the history stays
/// readable even after boxes are renamed or deleted.
/// </summary>
public sealed class SampleMovement : Entity
{
    public const int LocationTextMax = 512;

    public const int NoteMax = 512;

    private SampleMovement() { }

    public SampleMovement(Guid sampleId, MovementKind kind,
        Guid? fromBoxId, int? fromPosition, string? fromLocation,
        Guid? toBoxId, int? toPosition, string? toLocation,
        Guid? userId, DateTime occurredUtc, string? note = null)
    {
        SampleId = Guard.NotEmpty(sampleId, nameof(sampleId));
        Kind = kind;
        // Box ids and positions may be null, leaving only the location text to describe that end
        // of the move.
        FromBoxId = fromBoxId;
        FromPosition = fromPosition;
        FromLocation = Truncate(fromLocation, LocationTextMax);
        ToBoxId = toBoxId;
        ToPosition = toPosition;
        ToLocation = Truncate(toLocation, LocationTextMax);
        UserId = userId;
        OccurredUtc = Guard.Utc(occurredUtc);
        Note = Truncate(note, NoteMax);
    }

    public Guid SampleId { get; private set; }

    public MovementKind Kind { get; private set; }

    public Guid? FromBoxId { get; private set; }

    public int? FromPosition { get; private set; }

    public string? FromLocation { get; private set; }

    public Guid? ToBoxId { get; private set; }

    public int? ToPosition { get; private set; }

    public string? ToLocation { get; private set; }

    public Guid? UserId { get; private set; }

    public DateTime OccurredUtc { get; private set; }

    public string? Note { get; private set; }

    /// <summary>
    /// Passes null through and keeps the first max characters of longer text, so a 600-character
    /// location stores its first 512 instead of being rejected.
    /// </summary>
    private static string? Truncate(string? value, int max) =>
        value is null ? null : value.Length <= max ? value : value[..max];
}
