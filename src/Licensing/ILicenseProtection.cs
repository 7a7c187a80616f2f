/*
 * Converts license bytes into a protected form and back again.
 */
namespace Atlas.Windows.Licensing
{
    internal interface ILicenseProtection
    {
        byte[] Protect(byte[] value);
        byte[] Unprotect(byte[] value);
    }
}
