/*
 * Immutable request holding sample ids, an optional profile id and a Send flag, which default to
 * null and false.
 */
namespace ObvaTix.Application.Printing;

public sealed record LabelRequest(IReadOnlyList<Guid> SampleIds,
                                   Guid? ProfileId = null,
                                   bool Send = false);
