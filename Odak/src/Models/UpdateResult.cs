namespace Odak.Models;

/// <summary>
/// Outcome of an index update. The lists are filled from several workers, which lock the
/// instance while adding.
/// </summary>
public sealed class UpdateResult
{
    public List<string> Added { get; } = new();
    public List<string> Updated { get; } = new();
    public List<string> Deleted { get; } = new();

    /// <summary>Number of changed records: added, updated and deleted together.</summary>
    public int ItemCount => Added.Count + Updated.Count + Deleted.Count;

    /// <summary>The update stopped on a cancel request; the changes made so far are kept.</summary>
    public bool Cancelled { get; set; }

    /// <summary>Another computer aborted the settings revision this update was working on.</summary>
    public bool AbortedElsewhere { get; set; }
}
