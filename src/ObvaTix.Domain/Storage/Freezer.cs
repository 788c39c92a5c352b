using ObvaTix.Domain.Common;

namespace ObvaTix.Domain.Storage;

/// <summary>
/// A freezer and its storage hierarchy: one to five named levels below the freezer itself and a
/// box-slot count per leaf node by default. Per-node exceptions are kept apart and combined with
/// the hierarchy in <see cref="CreateLayout"/>.
/// </summary>
public sealed class Freezer : AuditedEntity
{
    /// <summary>Operator-suggested level names.</summary>
    public static readonly IReadOnlyList<string> SuggestedLevelNames =
    [
        "Cabinet", "Canister", "Column", "Door", "Frame", "Goblet", "Level", "Quadrant", "Rack", "Row", "Shelf",
    ];

    /// <summary>
    /// Operator-suggested default container kinds for a freezer. Advisory, not a closed set.
    /// </summary>
    public static readonly IReadOnlyList<string> SuggestedContainerKinds =
        ["ampule", "bag", "bottle", "capsule", "phial", "straw", "tube", "vial", "other"];

    /// <summary>
    /// Keyed by depth rather than position: Reconfigure updates definitions in place by depth, so
    /// insertion order is not relied on and OrderedLevels sorts by Depth.
    /// </summary>
    private readonly List<StorageLevelDefinition> _levels = [];

    /// <summary>Name of the freezer.</summary>
    public string Name { get; private set; }

    /// <summary>Description of the freezer.</summary>
    public string Description { get; private set; }

    /// <summary>Holding location, e.g. a room.</summary>
    public string? Location { get; private set; }

    /// <summary>Temperature setting in degrees Celsius (-273.15 <= x <= 100).</summary>
    public decimal? TemperatureCelsius { get; private set; }

    /// <summary>Default container kind of the freezer, a pre-filled default not a closed set.</summary>
    public string? ContainerKind { get; private set; }

    /// <summary>The <see cref="BoxType"/> used for boxes created into this freezer without an explicit type.</summary>
    public Guid DefaultBoxTypeId { get; private set; }

    /// <summary>Default coordinate reading convention of the freezer.</summary>
    public CoordinateScheme DefaultScheme { get; private set; }

    /// <summary>
    /// Number of levels of the freezer, 1 through 5.
    /// </summary>
    public int LevelCount => _levels.Count;

    /// <summary>
    /// Number of box slots in a leaf node by default (1..999).
    /// </summary>
    public int BoxesPerNode { get; private set; }

    /// <summary>
    /// Display number of the freezer.
    /// </summary>
    public int DisplayNumber { get; private set; }

    /// <summary>
    /// Names and node counts of each level.
    /// </summary>
    public IReadOnlyCollection<StorageLevelDefinition> Levels => _levels.AsReadOnly();

    /// <summary>
    /// Levels in their fixed order, outermost first.
    /// </summary>
    public IReadOnlyList<StorageLevelDefinition> OrderedLevels => _levels.OrderBy(l => l.Depth).ToList();

    /// <summary>
    /// Parameterless constructor for materialization; other properties keep their defaults until
    /// the stored values are assigned.
    /// </summary>
    private Freezer()
    {
        Name = string.Empty;
    }

    /// <summary>
    /// Creates a freezer of 1..5 levels. Exceptions (overrides) are added separately.
    /// </summary>
    public Freezer(
        string name,
        string description,
        IReadOnlyList<LevelSpec> levels,
        int boxesPerNode,
        Guid defaultBoxTypeId,
        CoordinateScheme defaultScheme,
        int displayNumber)
    {
        // Assigned first so the non-nullable property is set before UpdateDetails runs its guards.
        Name = string.Empty;
        UpdateDetails(name, description, location: null, temperatureCelsius: null, containerKind: null, defaultBoxTypeId: defaultBoxTypeId, defaultScheme: defaultScheme);
        // Levels and box count are validated by Reconfigure, so a freezer is never created with 0
        // or more than 5 levels.
        Reconfigure(levels, boxesPerNode);
        // Not range-checked here, unlike SetDisplayNumber, so a negative number passed to the
        // constructor is kept.
        DisplayNumber = displayNumber;
    }

    /// <summary>
    /// Updates the editable details; <see cref="Description"/> may be empty.
    /// </summary>
    public void UpdateDetails(
        string name,
        string description,
        string? location,
        decimal? temperatureCelsius,
        string? containerKind,
        Guid defaultBoxTypeId,
        CoordinateScheme defaultScheme)
    {
        Name = Guard.RequiredText(name, nameof(name), Limits.FreezerNameMax);
        Description = Guard.OptionalText(description, nameof(description), Limits.FreezerDescriptionMax);
        Location = Guard.OptionalText(location, nameof(location), Limits.FreezerLocationMax);
        // A null temperature matches neither pattern and passes through as "not set"; the bounds
        // are inclusive, so -273.15 and 100 are accepted.
        if (temperatureCelsius is < -273.15m or > 100m)
        {
            throw new DomainException("temperatureCelsius.out_of_range", "Temperature must be between -273.15 and 100 °C.");
        }

        TemperatureCelsius = temperatureCelsius;
        ContainerKind = Guard.OptionalText(containerKind, nameof(containerKind), Limits.ContainerKindMax);
        // An empty Guid is rejected, so every freezer names a default box type.
        DefaultBoxTypeId = Guard.NotEmpty(defaultBoxTypeId, nameof(defaultBoxTypeId));
        // Enum.IsDefined catches integers cast to CoordinateScheme that have no named member.
        if (!Enum.IsDefined(defaultScheme))
        {
            throw new DomainException("defaultScheme.invalid", "Unknown coordinate scheme.");
        }

        DefaultScheme = defaultScheme;
    }

    /// <summary>
    /// Replaces the hierarchy (1..5 levels) and the box-slot count per leaf node by default.
    /// </summary>
    public void Reconfigure(IReadOnlyList<LevelSpec> levels, int boxesPerNode)
    {
        ArgumentNullException.ThrowIfNull(levels);
        if (levels.Count is < 1 or > Limits.MaxStorageLevels)
        {
            throw new DomainException("levels.count", "A freezer must have between 1 and 5 levels.");
        }

        // Case-insensitive, so "Rack" and "rack" count as duplicates.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // All levels are validated into a separate list before _levels is touched, so a bad name
        // or count throws without leaving a half-applied hierarchy.
        var newLevels = new List<StorageLevelDefinition>();
        for (var i = 0; i < levels.Count; i++)
        {
            var name = Guard.RequiredText(levels[i].Name, "levels.name", Limits.LevelNameMax);
            if (!seen.Add(name))
            {
                throw new DomainException("levels.duplicate_name", "All level names of a freezer must be different.");
            }

            var count = Guard.InRange(levels[i].Count, "levels.count", 1, Limits.MaxChildrenPerNode);
            // Depth is the 1-based position in the input list, so the first spec is the outermost
            // level.
            newLevels.Add(new StorageLevelDefinition(Id, i + 1, name, count));
        }

        // Checked before the merge below for the same reason: a failure here leaves the existing
        // levels unchanged.
        BoxesPerNode = Guard.InRange(boxesPerNode, nameof(boxesPerNode), 1, Limits.MaxChildrenPerNode);
        for (var i = 0; i < newLevels.Count; i++)
        {
            // Existing definitions at the same depth are updated rather than replaced, keeping
            // their identity; going from 3 to 2 levels updates depths 1 and 2 and drops depth 3.
            var existing = _levels.FirstOrDefault(l => l.Depth == i + 1);
            if (existing is null)
            {
                _levels.Add(newLevels[i]);
            }
            else
            {
                existing.Update(newLevels[i].Name, newLevels[i].Count);
            }
        }

        // Only levels deeper than the new count go; overrides or nodes at those depths are left as
        // they are.
        _levels.RemoveAll(l => l.Depth > newLevels.Count);
    }

    /// <summary>
    /// Sets the display number of the freezer (0 or greater).
    /// </summary>
    public void SetDisplayNumber(int number)
    {
        // Upper bound int.MaxValue makes this a non-negative check only.
        DisplayNumber = Guard.InRange(number, "displayNumber", 0, int.MaxValue);
    }

    /// <summary>Snapshot of the hierarchy, outermost first.</summary>
    public IReadOnlyList<LevelSpec> LevelSpecs() =>
        OrderedLevels.Select(l => new LevelSpec(l.Name, l.Count)).ToList();

    /// <summary>Builds the layout of the freezer from its levels and the given exceptions.</summary>
    public FreezerLayout CreateLayout(IEnumerable<StorageConfigurationOverride> exceptions) =>
        new(
            OrderedLevels.Select(l => l.Count).ToList(),
            BoxesPerNode,
            exceptions.Select(e => (e.NodePath, e.ChildCount)));
}

/// <summary>One level of a freezer configuration.</summary>
public sealed record LevelSpec(string Name, int Count);
