/*
 * Which licensing action is running; Idle is first, so it is the default.
 */
namespace Atlas.Windows.Licensing
{
    public enum LicenseOperation
    {
        Idle,
        Activating,
        Restoring,
        Refreshing,
        Deactivating
    }
}
