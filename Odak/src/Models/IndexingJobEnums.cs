namespace Odak.Models;

public enum IndexingJobKind
{
    Create,
    Update
}

/// <summary>
/// Succeeded, Failed and Canceled are the final states.
/// </summary>
public enum IndexingJobState
{
    Queued,
    Running,
    Succeeded,
    Failed,
    Canceled
}

/// <summary>
/// Exact takes the query as written; Flexible and Fuzzy expand it.
/// </summary>
public enum SearchMatchMode
{
    Exact,
    Flexible,
    Fuzzy
}
