using ObvaTix.Domain.Common;

namespace ObvaTix.Domain.Storage;

/// <summary>
/// A box standing in a box slot of a leaf node of a freezer, shaped by its <see cref="BoxType"/>.
/// </summary>
/// <remarks>
/// Stores <see cref="Path"/> as five level indices, 0 below the leaf depth.
/// </remarks>
public sealed class Box : AuditedEntity
{
    private Box()
    {
    }

    /// <summary>
    /// Creates an unnamed box; whether the slot exists in the freezer's layout is checked by the
    /// caller.
    /// </summary>
    public Box(Guid freezerId, StoragePath path, int slot, Guid boxTypeId, CoordinateScheme scheme)
    {
        MoveTo(freezerId, path, slot);
        BoxTypeId = Guard.NotEmpty(boxTypeId, nameof(boxTypeId));
        ChangeScheme(scheme);
    }

    public Guid FreezerId { get; private set; }

    /// <summary>
    /// Index of the box's node on level 1 to 5, 0 when the path is shallower.
    /// </summary>
    public int L1 { get; private set; }
    public int L2 { get; private set; }
    public int L3 { get; private set; }
    public int L4 { get; private set; }
    public int L5 { get; private set; }

    /// <summary>Box slot within the leaf node, 1..999.</summary>
    public int Slot { get; private set; }

    /// <summary>Path of the leaf node holding the box.</summary>
    public StoragePath Path => StoragePath.FromColumns(L1, L2, L3, L4, L5);

    public Guid BoxTypeId { get; private set; }

    /// <summary>How the box's positions are labelled.</summary>
    public CoordinateScheme Scheme { get; private set; }

    /// <summary>Custom name; null when the box goes by its slot.</summary>
    public string? Name { get; private set; }

    /// <summary>The custom name, or "Box &lt;slot&gt;" without one.</summary>
    public string DisplayName => Name ?? $"Box {Slot}";

    /// <summary>Sets the custom name; blank clears it.</summary>
    public void Rename(string? name)
    {
        Name = Guard.OptionalText(name, nameof(name), Limits.BoxNameMax);
    }

    public void ChangeScheme(CoordinateScheme scheme)
    {
        if (!Enum.IsDefined(scheme))
        {
            throw new DomainException("scheme.invalid", "Unknown coordinate scheme.");
        }

        Scheme = scheme;
    }

    /// <summary>
    /// Gives the box another type; refused when one of the <paramref name="occupied"/> positions is
    /// not usable in it.
    /// </summary>
    public void ChangeType(BoxType type, IEnumerable<int> occupied)
    {
        ArgumentNullException.ThrowIfNull(type);
        if (occupied.Any(p => !type.IsUsable(p)))
        {
            throw new DomainException("box.type_incompatible",
                $"Box type '{type.Name}' has no usable position for some of the samples in this box.");
        }

        BoxTypeId = type.Id;
    }

    /// <summary>Puts the box in another freezer, leaf node and slot.</summary>
    public void MoveTo(Guid freezerId, StoragePath path, int slot)
    {
        FreezerId = Guard.NotEmpty(freezerId, nameof(freezerId));
        Slot = Guard.InRange(slot, nameof(slot), 1, Limits.MaxChildrenPerNode);
        L1 = path.L1;
        L2 = path.L2;
        L3 = path.L3;
        L4 = path.L4;
        L5 = path.L5;
    }
}
