namespace PeldaTia.UI.Shared.Services;

/// <summary>
/// Represents a saved username/password pair surfaced by the platform's
/// Credential Management API (or its native equivalent, e.g. Android Credential Manager).
/// </summary>
public sealed record SavedCredential(string Username, string Password);
