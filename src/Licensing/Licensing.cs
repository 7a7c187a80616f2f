/*
 * Immutable records for a checked product entitlement and a provider's outcome, which may carry
 * it.
 */
using System;

namespace Atlas.Windows.Licensing;

public sealed record LicenseEntitlement(
    string ProductId,
    string ActivationReference,
    DateTimeOffset CheckedAt,
    DateTimeOffset? ValidUntil = null);

public sealed record ProviderResult(
    ProviderOutcome Outcome,
    LicenseEntitlement? Entitlement = null);
