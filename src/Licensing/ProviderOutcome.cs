/*
 * Provider call results, from Active (the default) through key, product, network, limit and
 * ambiguous outcomes.
 */
namespace Atlas.Windows.Licensing
{
    public enum ProviderOutcome
    {
        Active,
        NotActivated,
        InvalidKey,
        WrongProduct,
        Expired,
        Revoked,
        NetworkUnavailable,
        ServiceUnavailable,
        RateLimited,
        Unsupported,
        Ambiguous,
        ActivationLimit
    }
}
