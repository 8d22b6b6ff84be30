// Stand-in for the paid PDF component's licence registration: it accepts the key and does
// nothing with it. It validates no key and unlocks nothing.
namespace Syncfusion.Licensing
{
    public static class SyncfusionLicenseProvider
    {
        public static void RegisterLicense(string licenseKey)
        {
        }
    }
}
