/*
 * Read model for a box type: its grid, disabled positions, archive state and usage counts.
 */
using System;
using System.Collections.Generic;

namespace ObvaTix.Application.Storage;

public sealed record BoxTypeDto(Guid Id, string Name, int Rows, int Columns,
    int Capacity, IReadOnlyList<int> DisabledPositions, bool IsArchived,
    int BoxCount, int FreezerDefaultCount, long Version);
