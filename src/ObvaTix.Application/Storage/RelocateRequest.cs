/*
 * Asks to move content between two places, each given by freezer, path and an optional slot
 * number.
 */
namespace ObvaTix.Application.Storage;

public sealed record RelocateRequest(
    Guid SourceFreezerId,
    string SourcePath,
    int? SourceSlot,
    Guid TargetFreezerId,
    string TargetPath,
    int? TargetSlot);
