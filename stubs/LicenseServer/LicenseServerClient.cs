// Stand-in for the vendor's licence server, which this program cannot reach here: it refuses
// every key, so the free quota stays in force.
namespace MboxToPDF.Services
{
    public static class LicenseServerClient
    {
        /// <summary>Asks the licence server to activate the key; this stand-in always refuses.</summary>
        public static bool TryActivate(string licenseKey, out string message)
        {
            message = "The licence server refused this key.";
            return false;
        }
    }
}
