/*
 * Loads an installation's entitlement offline and exposes a text describing its policy.
 */
namespace Atlas.Windows.Licensing
{
    public interface IOfflineLicenseProvider
    {
        LicenseEntitlement LoadOffline(string installationId);

        string PolicyDescription { get; }
    }
}
