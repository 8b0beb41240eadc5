/*
 * Downloads a JSON update manifest and compares the version it lists with the running assembly's
 * version. Fields under "app" are preferred, with top-level "version" and "url" as fallbacks, and
 * a null or blank URL falls back to the default manifest.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace MercadoPagoNotifyWPF
{
    public class UpdateInfo
    {
        public string Version { get; set; }
        public string DownloadUrl { get; set; }
        public bool HasUpdate { get; set; }
        public string Error { get; set; }
    }

    public static class UpdateChecker
    {
        public const string DefaultManifestUrl = PosterUpdateChecker.DefaultManifestUrl;

        /// <summary>
        /// Reads the same manifest as PosterUpdateChecker. Never throws: a network error, the
        /// timeout or bad JSON come back in Error.
        /// </summary>
        public static async Task<UpdateInfo> CheckAsync(string manifestUrl)
        {
            if (string.IsNullOrWhiteSpace(manifestUrl))
            {
                manifestUrl = DefaultManifestUrl;
            }

            try
            {
                // A new client for each check with an 8-second timeout; a timeout surfaces as an
                // exception and ends up in Error.
                using (HttpClient http = new HttpClient())
                {
                    http.Timeout = TimeSpan.FromSeconds(8);
                    JObject root = JObject.Parse(await http.GetStringAsync(manifestUrl.Trim()));
                    // For example, {"app":{"version":"1.4.0"},"version":"1.3.0"} yields 1.4.0.
                    string version = root["app"]?["version"]?.ToString() ?? root["version"]?.ToString();
                    string downloadUrl = root["app"]?["url"]?.ToString() ?? root["url"]?.ToString();
                    Version current = typeof(UpdateChecker).Assembly.GetName().Version;
                    return new UpdateInfo
                    {
                        Version = version,
                        DownloadUrl = downloadUrl,
                        HasUpdate = System.Version.TryParse(version, out Version latest) && latest > current
                    };
                }
            }
            catch (Exception ex)
            {
                return new UpdateInfo { Error = ex.Message };
            }
        }
    }
}
