using System;

namespace ObvaTix.Application.Storage;

/// <param name="ReplacementBoxTypeId">Another live box type to move this type's boxes to
/// when they are in use; null to allow deletion only when unused.</param>
public sealed record DeleteBoxTypeRequest(Guid? ReplacementBoxTypeId);
