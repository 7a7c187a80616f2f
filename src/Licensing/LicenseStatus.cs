/*
 * License states; NotConfigured is first, so an unset status reads as NotConfigured.
 */
namespace Atlas.Windows.Licensing
{
    public enum LicenseStatus
    {
        NotConfigured,
        NotActivated,
        NeedsValidation,
        Active,
        Invalid,
        Inapplicable,
        Expired,
        Revoked
    }
}
