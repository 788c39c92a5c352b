using ObvaTix.Domain.Users;

namespace ObvaTix.Application.Users;

/// <summary>
/// A user's personal settings, separate from the access grants: the form persists the whole
/// object on one save, and the account page reads it back to describe the current configuration.
/// </summary>
/// <param name="Language">Language tag of the user interface.</param>
/// <param name="DateFormat">Display rendering of dates.</param>
/// <param name="LoginLanding">The first screen a fresh sign-in is sent to.</param>
/// <param name="PageSize">Rows per page on list and search screens.</param>
/// <param name="FreezerSort">How lists of freezers are ordered.</param>
/// <param name="LastFreezerId">Remembered working location, used to restore context on the next sign-in.</param>
/// <param name="LastBoxId">Remembered box within <paramref name="LastFreezerId"/>.</param>
/// <param name="Version">Optimistic concurrency token.</param>
public sealed record PreferenceDto(
    string Language,
    DateFormatStyle DateFormat,
    LoginLanding LoginLanding,
    int PageSize,
    FreezerSortOrder FreezerSort,
    Guid? LastFreezerId,
    Guid? LastBoxId,
    long Version);

/// <summary>
/// Body of a full-form preference update: the complete set of editable fields and the version the
/// client loaded.
/// </summary>
/// <param name="Language">Language tag to store.</param>
/// <param name="DateFormat">The <see cref="DateFormatStyle"/> to persist.</param>
/// <param name="LoginLanding">The <see cref="LoginLanding"/> to persist.</param>
/// <param name="PageSize">Rows per page.</param>
/// <param name="FreezerSort">The <see cref="FreezerSortOrder"/> to persist.</param>
/// <param name="Version">The version the client last saw, if any.</param>
public sealed record UpdatePreferencesRequest(
    string Language,
    DateFormatStyle DateFormat,
    LoginLanding LoginLanding,
    int PageSize,
    FreezerSortOrder FreezerSort,
    long? Version = null);

/// <summary>
/// Body of the bare working-location update: the freezer and box the app remembers to restore on
/// the next sign-in. Shaped apart from <see cref="UpdatePreferencesRequest"/> because it carries
/// only the two coordinates.
/// </summary>
/// <param name="FreezerId">The freezer to remember.</param>
/// <param name="BoxId">The box within <paramref name="FreezerId"/>.</param>
public sealed record RememberLocationRequest(Guid? FreezerId, Guid? BoxId);
