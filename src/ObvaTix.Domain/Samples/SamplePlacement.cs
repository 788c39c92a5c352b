using ObvaTix.Domain.Common;

namespace ObvaTix.Domain.Samples;

/// <summary>
/// A sample's current placement: the box and 0-based position it occupies. An absent placement means
/// the sample is out of storage. Historical placements live in <see cref="SampleMovement"/> instead.
/// </summary>
public sealed class SamplePlacement : Entity
{
    private SamplePlacement() { }

    internal SamplePlacement(Guid sampleId, Guid boxId, int position, Guid placedById, DateTime placedUtc)
    {
        SampleId = sampleId;
        BoxId = Guard.NotEmpty(boxId, nameof(boxId));
        // The upper bound comes from the box's grid and is not checked here.
        if (position < 0)
        {
            throw new DomainException("position.invalid", "Position must be >= 0.");
        }
        Position = position;
        PlacedById = placedById;
        PlacedUtc = Guard.Utc(placedUtc);
    }

    public Guid SampleId { get; private set; }

    public Guid BoxId { get; private set; }

    /// <summary>0-based index within the box's positions grid.</summary>
    public int Position { get; private set; }

    public Guid PlacedById { get; private set; }

    public DateTime PlacedUtc { get; private set; }

    /// <summary>Moves the placement to another position, attributing it to the given lab user.</summary>
    public void MoveTo(Guid boxId, int position, Guid movedById, DateTime utcNow)
    {
        BoxId = Guard.NotEmpty(boxId, nameof(boxId));
        if (position < 0)
        {
            throw new DomainException("position.invalid", "Position must be >= 0.");
        }
        Position = position;
        PlacedById = movedById;
        PlacedUtc = Guard.Utc(utcNow);
    }

    /// <summary>Reassigned by the data import when the source ledger credited a different user.</summary>
    public void ReassignPlacer(Guid userId) => PlacedById = userId;
}
