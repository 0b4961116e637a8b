namespace PeldaTia.UI.Shared.Services;

/// <summary>No-op credential picker used as the DI default. All calls return safe defaults.</summary>
public sealed class NullCredentialPickerService : ICredentialPickerService
{
    /// <inheritdoc />
    public bool IsSupported => false;

    /// <inheritdoc />
    public Task<SavedCredential?> PickSavedCredentialAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<SavedCredential?>(null);

    /// <inheritdoc />
    public Task<bool> TrySaveCredentialAsync(string username, string password, CancellationToken cancellationToken = default)
        => Task.FromResult(false);
}
