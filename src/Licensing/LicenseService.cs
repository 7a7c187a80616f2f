/*
 * Runs license activation, restore, key recovery, refresh and deactivation through a provider,
 * keeps a registration record in a separate store, and publishes each state change as a snapshot.
 * Each public operation goes through Execute, which holds a single-slot semaphore, checks
 * preconditions and writes a pending request id to the store before calling the provider. Apply
 * then turns the provider result into a saved registration and a new status. Set builds the
 * snapshot from the shared fields and raises Changed. Once loading or saving fails, storageFault
 * stays set and every later operation returns without doing anything.
 */
using System.Net.Http;
using System.Text.Json;

namespace Atlas.Windows.Licensing;

public sealed class LicenseService : IDisposable
{
    readonly ILicenseProvider provider;
    readonly LicenseRegistrationStore store;
    /// <summary>
    /// Count of one, so only one Execute body runs at a time; callers queue on WaitAsync in turn.
    /// </summary>
    readonly SemaphoreSlim serial = new(1, 1);
    /// <summary>
    /// Injectable clock used for every expiry check and for the CheckedAt window of provider
    /// results.
    /// </summary>
    readonly Func<DateTimeOffset> now;
    /// <summary>
    /// Matches what the store last saved or loaded; Persist replaces it only after Save returns.
    /// </summary>
    LicenseRegistration registration;
    LicenseEntitlement entitlement;
    /// <summary>
    /// Key of the pending activation, kept so a retry can reuse the same pending request id;
    /// cleared on a definite provider answer and on Dispose.
    /// </summary>
    string retryKey;
    LicenseOperation retryOperation;
    /// <summary>
    /// Nothing in this class clears it, so a single load or save failure disables the service until
    /// a new instance is built.
    /// </summary>
    bool storageFault;
    bool disposed;
    LicenseSnapshot snapshot;

    public event Action<LicenseSnapshot> Changed;

    public LicenseSnapshot Snapshot
    {
        get
        {
            // Expiry is worked out on read: a stored Active snapshot whose entitlement has since
            // passed ValidUntil comes back as an Expired copy, without changing the stored field
            // or raising Changed.
            return snapshot.Status == LicenseStatus.Active && entitlement is not null && !IsCurrent(entitlement)
                ? snapshot with
                {
                    Status = LicenseStatus.Expired,
                    Message = "This license needs to be checked again. Connect and refresh its status."
                }
                : snapshot;
        }
        private set
        {
            snapshot = value;
        }
    }
    public Uri RecoveryUri
    {
        get
        {
            // These UI properties pass through the provider's ILicenseUiPolicy values when it
            // implements that interface; otherwise they fall back to the built-in defaults, or to
            // null for RecoveryUri and SupportMessage.
            return (provider as ILicenseUiPolicy)?.RecoveryUri;
        }
    }
    public string DeactivationConfirmationLabel
    {
        get
        {
            return (provider as ILicenseUiPolicy)?.DeactivationConfirmationLabel ?? "Deactivate";
        }
    }
    public string DeactivationLabel
    {
        get
        {
            return (provider as ILicenseUiPolicy)?.DeactivationLabel ?? "Deactivate this computer";
        }
    }
    public string DeactivationExplanation
    {
        get
        {
            return (provider as ILicenseUiPolicy)?.DeactivationExplanation ?? "Deactivate this computer? Your notes and favourites will remain here.";
        }
    }
    public string SupportMessage
    {
        get
        {
            return (provider as ILicenseUiPolicy)?.SupportMessage;
        }
    }
    public bool SupportsKeyRecovery
    {
        get
        {
            return provider is IKeyRecoveryProvider;
        }
    }
    public string PolicyDescription
    {
        get
        {
            return (provider as IOfflineLicenseProvider)?.PolicyDescription;
        }
    }

    public static LicenseService CreateUnconfigured()
    {
        // With no provider, the constructor stops after the NotConfigured snapshot and Execute
        // returns at once for every operation.
        return new LicenseService(null, null);
    }

    public LicenseService(
        ILicenseProvider provider,
        LicenseRegistrationStore store,
        Func<DateTimeOffset> clock = null)
    {
        // Default record with a fresh installation id; it stays in use when there is no provider
        // or when loading from the store throws.
        registration = new LicenseRegistration(
            1,
            Guid.NewGuid().ToString("N"),
            null,
            null,
            null,
            null,
            null);
        this.provider = provider;
        this.store = store;
        now = clock ?? (() => DateTimeOffset.UtcNow);
        Snapshot = new LicenseSnapshot(
            LicenseStatus.NotConfigured,
            LicenseOperation.Idle,
            LicenseFailure.None,
            "License activation will be available when Windows sales open. You can continue using this preview.",
            false,
            false,
            false,
            null,
            null);
        // Returning here skips the store check, so a null store is only rejected when a provider
        // is given.
        if (provider is null)
        {
            return;
        }

        if (store is null)
        {
            throw new ArgumentException("A separate registration store is required.", nameof(store));
        }

        try
        {
            registration = store.Load();
            // A record stamped for another provider or product is treated as corrupt data and
            // leads to a storage fault; null ids, as on a fresh record, pass and are stamped
            // below, in memory only.
            if (registration.ProviderId is not null && registration.ProviderId != provider.Id
                || registration.ProductId is not null && registration.ProductId != provider.ProductId)
            {
                throw new InvalidDataException("Registration belongs to a different product or provider.");
            }

            registration = registration with
            {
                ProviderId = provider.Id,
                ProductId = provider.ProductId
            };
            if (provider is IOfflineLicenseProvider offlineProvider)
            {
                // An offline entitlement must be for this product, carry an activation reference
                // and still be current, or loading fails as corrupt data.
                var offline = offlineProvider.LoadOffline(registration.InstallationId);
                if (offline is not null)
                {
                    if (offline.ProductId != provider.ProductId || string.IsNullOrWhiteSpace(offline.ActivationReference) || !IsCurrent(offline))
                    {
                        throw new InvalidDataException("Invalid offline entitlement.");
                    }

                    // If the save fails, Persist has already set the storage fault snapshot, so
                    // the constructor just stops.
                    if (!Persist(registration with
                    {
                        ActivationReference = offline.ActivationReference,
                        PendingRequestId = null,
                        PendingOperation = null
                    }))
                    {
                        return;
                    }

                    entitlement = offline;
                    Set(LicenseStatus.Active);
                    return;
                }
            }
        }
        catch (Exception exception) when (
            exception is IOException ||
            exception is InvalidDataException ||
            exception is UnauthorizedAccessException ||
            exception is JsonException ||
            exception is System.Security.Cryptography.CryptographicException ||
            exception is PlatformNotSupportedException)
        {
            // Only the listed exception types count as storage faults; any other exception escapes
            // the constructor.
            storageFault = true;
            Set(LicenseStatus.NeedsValidation, LicenseFailure.Storage);
            return;
        }

        // Without an offline entitlement the service never starts as Active: a saved reference or
        // pending request needs a restore or refresh, and anything else means NotActivated.
        Set(registration.ActivationReference is not null || registration.PendingRequestId is not null
            ? LicenseStatus.NeedsValidation
            : LicenseStatus.NotActivated);
    }

    public Task ActivateAsync(string key, CancellationToken cancellationToken = default)
    {
        // Trim runs before Execute, so a null key throws NullReferenceException here instead of
        // being reported as InvalidKey.
        return Execute(LicenseOperation.Activating, key.Trim(), cancellationToken);
    }

    public Task RecoverAsync(string key, string instanceId, CancellationToken token = default)
    {
        // Recovery uses the Restoring operation, so it must also pass the RestoreWithoutKey
        // capability check in Execute.
        return Execute(
            LicenseOperation.Restoring,
            key.Trim(),
            token,
            instanceId.Trim());
    }

    public Task RestoreAsync(CancellationToken cancellationToken = default)
    {
        return Execute(LicenseOperation.Restoring, null, cancellationToken);
    }

    public Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        return Execute(LicenseOperation.Refreshing, null, cancellationToken);
    }

    public Task DeactivateAsync(CancellationToken cancellationToken = default)
    {
        return Execute(LicenseOperation.Deactivating, null, cancellationToken);
    }

    public Task RetryAsync(CancellationToken cancellationToken = default)
    {
        // Replays the last operation with the stored key only while the visible snapshot allows
        // retry; retryKey is null for anything other than an activation.
        return Snapshot.CanRetry
            ? Execute(retryOperation, retryKey, cancellationToken)
            : Task.CompletedTask;
    }

    async Task Execute(
        LicenseOperation operation,
        string key,
        CancellationToken token,
        string recoveryInstance = null)
    {
        // If the token is cancelled during the wait, WaitAsync throws before the try block, so the
        // unacquired semaphore is not released.
        ObjectDisposedException.ThrowIf(disposed, this);
        await serial.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // Returns without touching the snapshot, so a caller sees no feedback for the request.
            if (provider is null || storageFault)
            {
                return;
            }

            if (operation == LicenseOperation.Activating)
            {
                if (string.IsNullOrWhiteSpace(key))
                {
                    Set(CurrentStatus(), LicenseFailure.InvalidKey);
                    return;
                }

                // Keys longer than 4096 characters are refused locally and never sent to the
                // provider.
                if (key.Length > 4096)
                {
                    Set(CurrentStatus(), LicenseFailure.InvalidKey);
                    return;
                }

                // An entitlement that is still current makes activation a no-op, with no provider
                // call and no new pending request.
                if (entitlement is not null && IsCurrent(entitlement))
                {
                    Set(LicenseStatus.Active);
                    return;
                }

                // Activation needs idempotent support because a retried activation sends the same
                // pending request id again.
                if (!provider.Capabilities.IdempotentActivation)
                {
                    Set(CurrentStatus(), LicenseFailure.Unsupported);
                    return;
                }

                // Only a retry of the same pending activation with the same key may go on. After a
                // restart retryKey is null, so any activation still pending from an earlier run
                // blocks new keys until restore or another definite answer clears it.
                if (registration.PendingRequestId is not null
                    && (registration.PendingOperation != "activate" || retryKey is null || retryKey != key))
                {
                    Set(CurrentStatus(), LicenseFailure.UnresolvedActivation);
                    return;
                }

                // The pending id is saved before the provider call, so a lost response or a crash
                // still leaves a record of the attempt that later requests can resolve.
                if (registration.PendingRequestId is null && !Persist(registration with
                {
                    PendingRequestId = Guid.NewGuid().ToString("N"),
                    PendingOperation = "activate"
                }))
                {
                    return;
                }

                // The key is remembered only after the pending record is safely saved.
                retryKey = key;
            }

            if (operation == LicenseOperation.Restoring && !provider.Capabilities.RestoreWithoutKey)
            {
                Set(CurrentStatus(), LicenseFailure.Unsupported);
                return;
            }

            if (operation == LicenseOperation.Deactivating)
            {
                // Deactivation needs both capabilities and an existing activation reference to
                // name the activation being released.
                if (!provider.Capabilities.Deactivation || !provider.Capabilities.IdempotentDeactivation
                    || registration.ActivationReference is null)
                {
                    Set(CurrentStatus(), LicenseFailure.Unsupported);
                    return;
                }

                // A pending deactivation may be resent with its own id, but a pending activation
                // has to be resolved first.
                if (registration.PendingRequestId is not null && registration.PendingOperation != "deactivate")
                {
                    Set(CurrentStatus(), LicenseFailure.UnresolvedActivation);
                    return;
                }

                if (registration.PendingRequestId is null && !Persist(registration with
                {
                    PendingRequestId = Guid.NewGuid().ToString("N"),
                    PendingOperation = "deactivate"
                }))
                {
                    return;
                }
            }

            // Recovery input must have a provider implementing IKeyRecoveryProvider, a non-blank
            // key of at most 4096 characters and an instance id that parses as a Guid.
            if (recoveryInstance is not null
                && (provider is not IKeyRecoveryProvider || string.IsNullOrWhiteSpace(key)
                    || key.Length > 4096 || !Guid.TryParse(recoveryInstance, out _)))
            {
                Set(CurrentStatus(), LicenseFailure.InvalidKey);
                return;
            }

            // For offline providers the entitlement is dropped before the call, so this computer
            // stops counting as Active even if the call then fails.
            if (operation == LicenseOperation.Deactivating && provider is IOfflineLicenseProvider)
            {
                entitlement = null;
                Set(LicenseStatus.NeedsValidation);
            }

            // Recorded before the call, so RetryAsync repeats this operation after a cancelled,
            // network or service failure.
            retryOperation = operation;
            // Publishes the progress message for the operation while keeping the current status.
            Set(CurrentStatus(), LicenseFailure.None, operation);
            ProviderResult result;
            try
            {
                // Carries the saved pending id and operation so the provider can match a repeated
                // request to the earlier attempt.
                var request = new RegistrationRequest(
                    registration.InstallationId,
                    registration.ActivationReference,
                    registration.PendingRequestId,
                    registration.PendingOperation);
                result = operation switch
                {
                    LicenseOperation.Activating => await provider.ActivateAsync(
                        new ActivationRequest(key, registration.InstallationId, registration.PendingRequestId),
                        token).ConfigureAwait(false),
                    LicenseOperation.Restoring when recoveryInstance is not null =>
                        await ((IKeyRecoveryProvider)provider).RecoverAsync(key, recoveryInstance, registration.InstallationId, token).ConfigureAwait(false),
                    LicenseOperation.Restoring => await provider.RestoreAsync(request, token).ConfigureAwait(false),
                    LicenseOperation.Refreshing => await provider.RefreshAsync(request, token).ConfigureAwait(false),
                    LicenseOperation.Deactivating => await provider.DeactivateAsync(
                        new DeactivationRequest(registration.InstallationId, registration.ActivationReference,
                            registration.PendingRequestId),
                        token).ConfigureAwait(false),
                    _ => throw new InvalidOperationException()
                };
            }
            catch (OperationCanceledException)
            {
                // The pending record is kept, so a retry resends the same request id instead of
                // starting a new attempt.
                Set(CurrentStatus(), LicenseFailure.Cancelled, canRetry: true);
                return;
            }
            catch (HttpRequestException)
            {
                Set(CurrentStatus(), LicenseFailure.Network, canRetry: true);
                return;
            }
            catch (Exception)
            {
                // Any other provider exception is shown as a retryable service failure rather than
                // escaping to the caller.
                Set(CurrentStatus(), LicenseFailure.Service, canRetry: true);
                return;
            }

            // Runs inside the try block, so the semaphore is released even if Apply throws.
            Apply(result, operation, key);
        }
        finally
        {
            serial.Release();
        }
    }

    void Apply(ProviderResult result, LicenseOperation operation, string key)
    {
        // An ambiguous outcome keeps the pending record and offers no retry, since the earlier
        // attempt has to be resolved first; after a deactivation attempt the entitlement is
        // dropped and the status drops to NeedsValidation.
        if (result.Outcome == ProviderOutcome.Ambiguous)
        {
            if (operation == LicenseOperation.Deactivating)
            {
                entitlement = null;
            }

            Set(
                entitlement is null ? LicenseStatus.NeedsValidation : CurrentStatus(),
                LicenseFailure.UnresolvedActivation);
            return;
        }

        // An outcome value outside the enum is treated as a retryable service failure instead of
        // reaching the mappings below.
        if (!Enum.IsDefined(result.Outcome))
        {
            Set(CurrentStatus(), LicenseFailure.Service, canRetry: true);
            return;
        }
        // Transient outcomes keep the pending record and allow a retry with the same request id.
        if (result.Outcome is ProviderOutcome.NetworkUnavailable or ProviderOutcome.ServiceUnavailable or
            ProviderOutcome.RateLimited)
        {
            Set(CurrentStatus(),
                result.Outcome == ProviderOutcome.NetworkUnavailable ? LicenseFailure.Network :
                result.Outcome == ProviderOutcome.RateLimited ? LicenseFailure.RateLimited : LicenseFailure.Service,
                canRetry: true);
            return;
        }

        if (result.Outcome == ProviderOutcome.Unsupported)
        {
            Set(CurrentStatus(), LicenseFailure.Unsupported);
            return;
        }

        if (result.Outcome == ProviderOutcome.Active)
        {
            var active = result.Entitlement;
            // Rejects an Active answer for a deactivation, for another product, with a blank
            // reference or one over 2048 characters, or checked outside the allowed window. With
            // now at 12:00, a CheckedAt of 12:04 passes, while 12:06 or 11:49 fails.
            if (operation == LicenseOperation.Deactivating ||
                active is null ||
                active.ProductId != provider.ProductId ||
                string.IsNullOrWhiteSpace(active.ActivationReference) ||
                active.ActivationReference.Length > 2048 ||
                active.CheckedAt > now().AddMinutes(5) ||
                active.CheckedAt < now().AddMinutes(-10))
            {
                Set(CurrentStatus(), LicenseFailure.Service, canRetry: true);
                return;
            }

            if (!IsCurrent(active))
            {
                // An Active answer that has already expired is not saved, so the pending record
                // stays in place.
                entitlement = null;
                Set(LicenseStatus.Expired, LicenseFailure.Expired);
                return;
            }

            // The reference is saved and the pending record cleared before the entitlement is
            // adopted; if the save fails, the entitlement in memory stays unchanged.
            if (!Persist(registration with
            {
                ActivationReference = active.ActivationReference,
                PendingRequestId = null,
                PendingOperation = null
            }))
            {
                return;
            }

            entitlement = active;
            retryKey = null;
            Set(LicenseStatus.Active);
            return;
        }

        // Every other definite outcome ends the pending attempt; only NotActivated clears the
        // saved activation reference, while outcomes such as Revoked or Expired keep it.
        if (!Persist(registration with
        {
            ActivationReference = result.Outcome == ProviderOutcome.NotActivated ? null : registration.ActivationReference,
            PendingRequestId = null,
            PendingOperation = null
        }))
        {
            return;
        }

        entitlement = null;
        retryKey = null;
        // ActivationLimit has no status of its own, so it shows as NotActivated with the
        // ActivationLimit failure; a plain NotActivated outcome gives NotActivated with no
        // failure.
        var status = result.Outcome switch
        {
            ProviderOutcome.InvalidKey => LicenseStatus.Invalid,
            ProviderOutcome.WrongProduct => LicenseStatus.Inapplicable,
            ProviderOutcome.Expired => LicenseStatus.Expired,
            ProviderOutcome.Revoked => LicenseStatus.Revoked,
            _ => LicenseStatus.NotActivated
        };
        var failure = result.Outcome switch
        {
            ProviderOutcome.InvalidKey => LicenseFailure.InvalidKey,
            ProviderOutcome.WrongProduct => LicenseFailure.WrongProduct,
            ProviderOutcome.Expired => LicenseFailure.Expired,
            ProviderOutcome.Revoked => LicenseFailure.Revoked,
            ProviderOutcome.ActivationLimit => LicenseFailure.ActivationLimit,
            _ => LicenseFailure.None
        };
        Set(status, failure);
    }

    /// <summary>
    /// Only IO and access errors become storage faults; any other exception from Save escapes
    /// through Apply or the constructor.
    /// </summary>
    bool Persist(LicenseRegistration value)
    {
        try
        {
            store.Save(value);
            registration = value;
            return true;
        }
        catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
        {
            storageFault = true;
            Set(CurrentStatus(), LicenseFailure.Storage);
            return false;
        }
    }

    bool IsCurrent(LicenseEntitlement value)
    {
        // A null ValidUntil means no expiry; the strict comparison makes an entitlement stop being
        // current at exactly its ValidUntil instant.
        return value.ValidUntil is null || value.ValidUntil > now();
    }

    LicenseStatus CurrentStatus()
    {
        // Without an entitlement the last stored status carries over; with one, the status is
        // worked out again from its expiry.
        return entitlement is null
            ? Snapshot.Status
            : IsCurrent(entitlement) ? LicenseStatus.Active : LicenseStatus.Expired;
    }

    void Set(
        LicenseStatus status,
        LicenseFailure failure = LicenseFailure.None,
        LicenseOperation operation = LicenseOperation.Idle,
        bool canRetry = false)
    {
        // An operation in progress picks the message first, then the failure, and only then the
        // status.
        var message = operation switch
        {
            LicenseOperation.Activating => "Activating your license…",
            LicenseOperation.Restoring => "Looking for your activation…",
            LicenseOperation.Refreshing => "Checking your license…",
            LicenseOperation.Deactivating => "Deactivating this computer…",
            _ => failure switch
            {
                LicenseFailure.ActivationLimit => "All three activation slots are in use. Restore an existing activation, deactivate an old computer, or contact the seller for recovery.",
                LicenseFailure.InvalidKey => "That key could not be accepted. Check the complete key in your purchase email and try again.",
                LicenseFailure.WrongProduct => "This key is not for BelveLia Atlas for Windows. Check the product in your purchase email.",
                LicenseFailure.Expired => "This license is no longer current. Check your purchase details or contact the seller.",
                LicenseFailure.Revoked => "This license is no longer available. Contact the seller for help with your purchase.",
                LicenseFailure.Network => "We could not connect. Check your connection, then retry. Your notes and favourites are safe.",
                LicenseFailure.Service => "The license service could not complete the request. Please retry later. Your notes and favourites are safe.",
                LicenseFailure.RateLimited => "The license service is busy. Wait a moment, then retry.",
                LicenseFailure.Storage => "The activation record could not be read or saved. Your existing file has been preserved. Contact support before trying again.",
                LicenseFailure.Unsupported => "This action is not available for this license. Contact the seller for help.",
                LicenseFailure.Cancelled => "The request was interrupted. Retry to check the same activation attempt.",
                LicenseFailure.UnresolvedActivation => provider as ILicenseUiPolicy is { } policy
                    ? policy.SupportMessage
                    : provider is IOfflineLicenseProvider
                    ? "The previous request has an uncertain outcome. Do not activate again. Restore a known activation, or ask the seller for its instance ID and use Recover existing activation. This avoids consuming another slot."
                    : "An earlier request needs to be checked first. Use Restore activation before entering a different key.",
                _ => status switch
                {
                    LicenseStatus.Active => provider is IOfflineLicenseProvider
                        ? "Your Windows test license is active on this computer. You can continue offline; there are no automatic internet checks."
                        : "Your Windows license is active on this computer.",
                    LicenseStatus.NeedsValidation => "An activation record was found. Connect and restore your activation to check its current status.",
                    LicenseStatus.Expired => "This license needs to be checked again. Connect and refresh its status.",
                    _ => "Enter the license key from your purchase email to activate this computer."
                }
            }
        };

        // The purchase link is published only when it is absolute, uses https and has no user
        // info.
        var purchase = provider?.PurchaseUri;
        if (purchase is not null
            && (!purchase.IsAbsoluteUri || purchase.Scheme != "https"
                || !string.IsNullOrEmpty(purchase.UserInfo)))
        {
            purchase = null;
        }

        // Under a storage fault the retry, restore and deactivation flags are all forced off,
        // whatever the capabilities say.
        Snapshot = new LicenseSnapshot(
            status,
            operation,
            failure,
            message,
            canRetry && !storageFault,
            (provider?.Capabilities.RestoreWithoutKey ?? false) && !storageFault,
            (provider?.Capabilities.Deactivation ?? false) && provider.Capabilities.IdempotentDeactivation
                && registration.ActivationReference is not null && !storageFault,
            purchase,
            entitlement?.ValidUntil);
        // Handlers run on the thread that called Set, which after the ConfigureAwait(false) calls
        // may be a pool thread, and while the semaphore is still held.
        Changed?.Invoke(Snapshot);
    }

    public void Dispose()
    {
        // Later Execute calls throw ObjectDisposedException. Detaching handlers and the retry key
        // stops further notifications and drops the stored key.
        disposed = true;
        retryKey = null;
        Changed = null;
        (provider as IDisposable)?.Dispose();
    }
}
