/*
 * Stores a user's named bookmark of a box. The constructor requires non-empty user and box ids,
 * passes the creation time through Guard.Utc, and sends the name through Rename, so the name check
 * is the same on creation and on later renames.
 */
using ObvaTix.Domain.Common;

namespace ObvaTix.Domain.Storage;

/// <summary>
/// A box a user bookmarked under a name of their own.
/// </summary>
public sealed class Favorite : Entity
{
    private Favorite()
    {
        Name = string.Empty;
    }

    public Favorite(Guid userId, Guid boxId, string name, DateTime createdUtc)
    {
        UserId = Guard.NotEmpty(userId, nameof(userId));
        BoxId = Guard.NotEmpty(boxId, nameof(boxId));
        // Name gets a value before Rename validates and replaces it.
        Name = string.Empty;
        Rename(name);
        CreatedUtc = Guard.Utc(createdUtc);
    }

    public Guid UserId { get; private set; }

    public Guid BoxId { get; private set; }

    public string Name { get; private set; }

    public DateTime CreatedUtc { get; private set; }

    public void Rename(string name)
    {
        Name = Guard.RequiredText(name, nameof(name), Limits.FavoriteNameMax);
    }
}
