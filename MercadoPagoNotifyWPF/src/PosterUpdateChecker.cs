/*
 * Downloads a JSON update manifest and condenses it into a PosterUpdateInfo for the caller.
 * CheckAsync issues a single GET, reads version, date and summary fields with null-tolerant
 * lookups, and builds a signature line and a summary text from them. Any failure yields null
 * rather than an exception, so callers must check for null.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace MercadoPagoNotifyWPF
{
    public class PosterUpdateInfo
    {
        public string AppVersion { get; set; }
        public string DatabaseVersion { get; set; }
        public string ContentVersion { get; set; }
        public string LastUpdate { get; set; }
        public string Summary { get; set; }
        public string Signature { get; set; }
    }

    public static class PosterUpdateChecker
    {
        /// <summary>
        /// Used when the caller passes null, empty or whitespace-only text.
        /// </summary>
        public const string DefaultManifestUrl = "https://updates.example/update.json";

        public static async Task<PosterUpdateInfo> CheckAsync(string manifestUrl)
        {
            if (string.IsNullOrWhiteSpace(manifestUrl))
            {
                manifestUrl = DefaultManifestUrl;
            }

            try
            {
                using (HttpClient http = new HttpClient())
                {
                    // A server slower than eight seconds makes the request throw, which the catch
                    // turns into a null result.
                    http.Timeout = TimeSpan.FromSeconds(8);
                    string json = await http.GetStringAsync(manifestUrl.Trim());
                    JObject root = JObject.Parse(json);

                    string appVersion = root["app"]?["version"]?.ToString();
                    // Supports manifests that put the version at the top level instead of under
                    // "app".
                    if (appVersion == null) appVersion = root["version"]?.ToString();

                    string dbVersion = root["database"]?["version"]?.ToString();
                    string contVersion = root["content"]?["version"]?.ToString();
                    string lastUpdate = root["last_update"]?.ToString();

                    string summary = root["app"]?["summary"]?.ToString();
                    string dbSummary = root["database"]?["summary"]?.ToString();
                    string contSummary = root["content"]?["summary"]?.ToString();

                    // A missing field concatenates as empty text, so app 1.2 with no database
                    // entry and content 3 gives "APP 1.2 | DB  | POSTER 3".
                    string signature = "APP " + appVersion + " | DB " + dbVersion + " | POSTER " + contVersion;
                    string summaryText = "Actualizacion PostEr aplicacion " + appVersion + ", base de datos " + dbVersion + " y contenido " + contVersion + ".";


                    // The first non-blank summary wins, in the order app, content, database; if
                    // all are blank, the generated text stays.
                    if (!string.IsNullOrWhiteSpace(summary))
                    {
                        summaryText = summary;
                    }
                    else if (!string.IsNullOrWhiteSpace(contSummary))
                    {
                        summaryText = contSummary;
                    }
                    else if (!string.IsNullOrWhiteSpace(dbSummary))
                    {
                        summaryText = dbSummary;
                    }

                    return new PosterUpdateInfo
                    {
                        AppVersion = appVersion,
                        DatabaseVersion = dbVersion,
                        ContentVersion = contVersion,
                        LastUpdate = lastUpdate,
                        Summary = summaryText,
                        Signature = signature
                    };
                }
            }
            catch (Exception)
            {
                // Network, timeout and JSON parse errors all end here, so no exception reaches the
                // caller.
                return null;
            }
        }
    }
}
