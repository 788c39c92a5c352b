using ObvaTix.Domain.Common;

namespace ObvaTix.Domain.Users;

/// <summary>
/// A user's personal settings and remembered working location; one row per user.
/// </summary>
public sealed class UserPreference : Entity, IVersioned
{
    private UserPreference()
    {
        Language = "en";
    }

    /// <summary>Creates the defaults: English, ISO dates, home page, 25 rows per page.</summary>
    public UserPreference(Guid userId)
    {
        UserId = Guard.NotEmpty(userId, nameof(userId));
        Language = "en";
        PageSize = 25;
    }

    public Guid UserId { get; private set; }

    /// <summary>Language tag of the user interface, e.g. "en" or "es".</summary>
    public string Language { get; private set; }

    public DateFormatStyle DateFormat { get; private set; }

    public LoginLanding LoginLanding { get; private set; }

    /// <summary>Rows per page on list and search screens, 1..500.</summary>
    public int PageSize { get; private set; }

    public FreezerSortOrder FreezerSort { get; private set; }

    public Guid? LastFreezerId { get; private set; }

    public Guid? LastBoxId { get; private set; }

    /// <summary>Only set from outside this class, on save.</summary>
    public long Version { get; private set; }

    /// <summary>Replaces all the editable settings at once.</summary>
    public void Update(string language, DateFormatStyle dateFormat, LoginLanding loginLanding,
        int pageSize, FreezerSortOrder freezerSort)
    {
        if (!Enum.IsDefined(dateFormat) || !Enum.IsDefined(loginLanding) || !Enum.IsDefined(freezerSort))
        {
            throw new DomainException("preferences.invalid", "Unknown date format, landing page or freezer order.");
        }

        Language = Guard.RequiredText(language, nameof(language), 16);
        PageSize = Guard.InRange(pageSize, nameof(pageSize), 1, 500);
        DateFormat = dateFormat;
        LoginLanding = loginLanding;
        FreezerSort = freezerSort;
    }

    /// <summary>Remembers the freezer and box to return to; null forgets them.</summary>
    public void RememberLocation(Guid? freezerId, Guid? boxId)
    {
        LastFreezerId = freezerId;
        LastBoxId = boxId;
    }
}
