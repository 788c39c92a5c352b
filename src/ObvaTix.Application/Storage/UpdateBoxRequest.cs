using System;
using ObvaTix.Domain.Storage;

namespace ObvaTix.Application.Storage;

/// <summary>
/// Per-property update input. Each member is nullable — null means "leave unchanged",
/// value means "set to this". This makes partial updates unambiguous: there is no way to
/// accidentally clear a field by omitting it, and no way to accidentally *not* clear a
/// field by supplying it.
///
/// Repository-change (write freezer B from freezer A by typing A's path) is intentionally
/// NOT supported in v1: changing the repository would orphan all contents and audit
/// history links. The correct workflow is archive current + create new.
/// </summary>
public sealed record UpdateBoxRequest(
    string?            Name,
    Guid?              BoxTypeId,
    CoordinateScheme?  Scheme,
    long?              Version    = null);
