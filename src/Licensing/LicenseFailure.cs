/*
 * Failure reasons for licensing actions; None is first, so it is the enum's default.
 */
namespace Atlas.Windows.Licensing;

public enum LicenseFailure
{
    None,
    InvalidKey,
    WrongProduct,
    Expired,
    Revoked,
    Network,
    Service,
    RateLimited,
    Unsupported,
    Storage,
    Cancelled,
    UnresolvedActivation,
    ActivationLimit
}
