// Plain stand-in for NinjaTrader's vendor licence server. It always refuses.
namespace NinjaTrader.Core
{
    internal static class VendorLicenseServer
    {
        /// <summary>
        /// Whether this machine holds a licence for the vendor's product: never, here.
        /// </summary>
        public static bool IsLicensed(string vendor, string product)
        {
            return false;
        }
    }
}
