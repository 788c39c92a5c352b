namespace ObvaTix.Domain.Common;

/// <summary>
/// Optimistic-concurrency token.
/// </summary>
public interface IVersioned
{
    /// <summary>
    /// Token compared on save to detect concurrent edits.
    /// </summary>
    long Version { get; }
}
