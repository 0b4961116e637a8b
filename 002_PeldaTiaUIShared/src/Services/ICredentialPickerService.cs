namespace PeldaTia.UI.Shared.Services;

/// <summary>
/// The platform's saved-password store, offered on the sign-in page where it is supported.
/// </summary>
public interface ICredentialPickerService
{
    bool IsSupported { get; }

    Task<SavedCredential?> PickSavedCredentialAsync(CancellationToken cancellationToken = default);

    Task<bool> TrySaveCredentialAsync(string username, string password, CancellationToken cancellationToken = default);
}
