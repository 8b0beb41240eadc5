/*
 * Wraps read-only calls to the Mercado Pago REST API with one HttpClient that carries the bearer
 * token given at construction. TestTokenAsync checks the token against the current-user endpoint
 * and reports success, the parsed body or an error text, while FetchRecentAsync returns the newest
 * payments and turns any failure into an empty or partial list instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace MercadoPagoNotifyWPF
{
    public class MercadoPagoFetcher
    {
        private readonly HttpClient client;

        public MercadoPagoFetcher(string token)
        {
            // One client per fetcher, so a different token needs a new instance; each request
            // times out after 30 seconds.
            client = new HttpClient();
            client.Timeout = TimeSpan.FromSeconds(30);
            client.DefaultRequestHeaders.Clear();
            client.DefaultRequestHeaders.Add("Authorization", "Bearer " + token);
        }

        public async Task<(bool success, JObject response, string error)> TestTokenAsync()
        {
            try
            {
                var url = "https://api.mercadopago.com/users/me";
                var resp = await client.GetAsync(url);
                var content = await resp.Content.ReadAsStringAsync();

                if (resp.IsSuccessStatusCode)
                {
                    return (true, JObject.Parse(content), null);
                }
                else
                {
                    // The error keeps the raw response body, e.g. a 401 gives "HTTP Unauthorized:
                    // " followed by the body.
                    var errorMessage = $"HTTP {resp.StatusCode}: {content}";
                    return (false, null, errorMessage);
                }
            }
            catch (TaskCanceledException ex) when (ex.InnerException is TimeoutException)
            {
                // Reached when HttpClient's own timeout ends the request and wraps a
                // TimeoutException, as newer .NET does; other cancellations fall to the general
                // catch.
                return (false, null, "Timeout: La conexión tardó demasiado tiempo");
            }
            catch (Exception ex)
            {
                return (false, null, "Excepción: " + ex.Message);
            }
        }

        public async Task<List<JObject>> FetchRecentAsync(int limit = 30)
        {
            var results = new List<JObject>();
            try
            {
                // Sorted by creation date descending, so the first item is the newest; limit goes
                // into the query unchanged.
                var url = $"https://api.mercadopago.com/v1/payments/search?sort=date_created&criteria=desc&limit={limit}";
                var resp = await client.GetAsync(url);
                var content = await resp.Content.ReadAsStringAsync();
                // A non-success status looks the same to callers as having no payments: both give
                // an empty list.
                if (!resp.IsSuccessStatusCode) return results;

                var root = JObject.Parse(content);
                if (root["results"] is JArray arr && arr.Count > 0)
                {
                    // Cast throws on any element that is not a JSON object; the catch below then
                    // returns the items added so far.
                    foreach (JObject item in arr.Cast<JObject>())
                        results.Add(item);
                }
            }
            catch (TaskCanceledException ex) when (ex.InnerException is TimeoutException)
            {
                // Timeout - return empty list
            }
            catch (Exception)
            {
                // Other errors - return empty list
            }
            return results;
        }
    }
}
