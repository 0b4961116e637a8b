namespace PeldaTia.ClassLibrary.Workflows;

/// <summary>
/// Persistence for the dynamic clinical-workflow catalog.
/// </summary>
public interface IWorkflowCatalogStore
{
    /// <summary>
    /// All dynamic rows, enabled and disabled.
    /// </summary>
    Task<IReadOnlyList<WorkflowCatalogEntry>> ListAsync(CancellationToken ct = default);

    /// <summary>Single dynamic row by key, or null if none exists.</summary>
    Task<WorkflowCatalogEntry?> FindAsync(string key, CancellationToken ct = default);

    /// <summary>The revision history for a key.</summary>
    Task<IReadOnlyList<WorkflowCatalogRevision>> HistoryAsync(string key, CancellationToken ct = default);

    /// <summary>
    /// Saves a draft for a key.
    /// </summary>
    Task SaveDraftAsync(string key, string json, int expectedRevision, string actor, CancellationToken ct = default);

    /// <summary>
    /// Publishes the current draft for a key.
    /// </summary>
    Task PublishAsync(string key, int expectedRevision, string reviewNote, string actor, CancellationToken ct = default);

    /// <summary>
    /// Enables or disables a workflow.
    /// </summary>
    Task SetEnabledAsync(string key, bool enabled, int expectedRevision, string actor, CancellationToken ct = default);
}
