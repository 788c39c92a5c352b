using System;

namespace ObvaTix.Application.Storage;

/// <summary>Input for ensuring a box exists in a freezer: resolving a barcode or
/// importing a row both take this shape, so an existing box is reused and a
/// missing one created with the freezer's default type.</summary>
public sealed record EnsureBoxRequest(Guid FreezerId, string Path, int Slot);
