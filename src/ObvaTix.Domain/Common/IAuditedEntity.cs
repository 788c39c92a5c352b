/*
 * Read-only creation and update stamps; either user id may be null.
 */
namespace ObvaTix.Domain.Common;

public interface IAuditedEntity
{
    DateTime CreatedUtc { get; }
    Guid? CreatedById { get; }
    DateTime UpdatedUtc { get; }
    Guid? UpdatedById { get; }
}
