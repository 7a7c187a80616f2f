/*
 * Compile-time flags: the fixture, Lemon test and Gumroad test builds are false, and the live
 * provider is true.
 */
namespace Atlas.Windows.Licensing;

public static class LicenseBuildInfo
{
    public const bool FixtureLicensingCompiled = false;
    public const bool LemonTestCompiled = false;
    public const bool GumroadTestCompiled = false;
    public const bool LiveProviderImplemented = true;
}
