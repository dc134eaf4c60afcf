using System.Net.Http;

namespace Belnolia.Plugins
{
    /// <summary>
    /// What the SalesForce plugin shares: its log source, the one HTTP client that carries its bearer token,
    /// and the REST API version used when the settings name none ("ApiVersion").
    /// </summary>
    public static class SalesForce
    {
        public const string LogContext = "SalesForce";

        public const string DefaultVersion = "48.0";

        public static readonly HttpClient HttpClient = new HttpClient();
    }
}
