/*
 * Records for setting a label on a freezer node by path, and for returning that label with the
 * same three fields.
 */
namespace ObvaTix.Application.Storage;

public sealed record SetNodeLabelRequest(Guid FreezerId, string Path, string Label);

public sealed record NodeLabelDto(Guid FreezerId, string Path, string Label);
