/*
 * Defines value-compared records for activation, registration and deactivation requests, a set of
 * capability flags, and a license snapshot whose busy state comes from its operation.
 */
namespace Atlas.Windows.Licensing;

/// <summary>
/// Record equality compares all three strings by value, so two requests with the same key,
/// installation and request id are equal.
/// </summary>
public sealed record ActivationRequest(string Key, string InstallationId, string RequestId);

public sealed record RegistrationRequest(
    string InstallationId,
    string ActivationReference,
    string PendingRequestId,
    string PendingOperation);

public sealed record DeactivationRequest(
    string InstallationId,
    string ActivationReference,
    string RequestId);

public sealed record ProviderCapabilities(
    bool IdempotentActivation,
    bool RestoreWithoutKey,
    bool Deactivation,
    bool IdempotentDeactivation);

/// <summary>
/// IsBusy has no backing field, so snapshot equality depends only on the nine positional values.
/// </summary>
public sealed record LicenseSnapshot(
    LicenseStatus Status,
    LicenseOperation Operation,
    LicenseFailure Failure,
    string? Message,
    bool CanRetry,
    bool CanRestore,
    bool CanDeactivate,
    Uri? PurchaseUri,
    DateTimeOffset? ValidUntil)
{
    /// <summary>
    /// Busy whenever any operation other than Idle is set, whatever the Status or Failure.
    /// </summary>
    public bool IsBusy => Operation != LicenseOperation.Idle;
}
