/*
 * Carries the confirmation text a caller supplies when deleting a freezer.
 */
namespace ObvaTix.Application.Storage;

public sealed record DeleteFreezerRequest(string Confirmation);
