// Stand-in for NinjaTrader's vendor licence server, which cannot be reached here: it always refuses.
namespace NinjaTrader.Cbi
{
    public static class LicenseServer
    {
        public static bool IsLicensed(string vendor, string product)
        {
            return false;
        }
    }
}
