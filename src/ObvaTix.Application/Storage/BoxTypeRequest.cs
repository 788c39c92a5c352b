using System;
using System.Collections.Generic;

namespace ObvaTix.Application.Storage;

/// <summary>Input for creating or updating a box type.</summary>
public sealed record BoxTypeRequest(
    string Name, int Rows, int Columns,
    IReadOnlyList<int> DisabledPositions, long? Version = null);
