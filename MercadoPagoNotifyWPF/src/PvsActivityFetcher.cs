/*
 * Fetches an activity list over HTTP from a request template made of a URL, a method, a headers
 * JSON and a body JSON, and turns each returned item into a PvsActivityPayment kept only when its
 * day falls in the asked range. FetchRecentAsync builds the request from the four stored strings,
 * sends it through one shared HttpClient and accepts either a bare JSON array or an object holding
 * a "results" array. Read maps each item's fields, falling back between alternative field names.
 * Any failure comes back as the third tuple element, with an empty list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MercadoPagoNotifyWPF
{
    /// <summary>
    /// Reads the PVS activity list with the request imported from a browser cURL.
    /// </summary>
    public class PvsActivityFetcher
    {
        /// <summary>
        /// Shared by every instance for the life of the process; after 30 seconds a stalled request
        /// ends in a TaskCanceledException, which the catch in FetchRecentAsync turns into an error
        /// result.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        /// <summary>
        /// May hold the placeholders {limit} and {from_offset}, which FetchRecentAsync fills in
        /// before sending.
        /// </summary>
        private readonly string activityUrl;
        private readonly string method;
        /// <summary>
        /// A JSON object mapping header name to value; any other JSON shape adds no headers, and
        /// text that is not JSON makes JToken.Parse throw, so the fetch fails.
        /// </summary>
        private readonly string headersJson;
        /// <summary>
        /// Sent as a UTF-8 JSON body only when method is POST; null becomes an empty body.
        /// </summary>
        private readonly string bodyJson;

        public PvsActivityFetcher(string activityUrl, string method, string headersJson, string bodyJson)
        {
            this.activityUrl = activityUrl;
            this.method = method;
            this.headersJson = headersJson;
            this.bodyJson = bodyJson;
        }

        /// <summary>
        /// Never throws. Only items dated from `from` to `to`, whole days, are returned; a
        /// non-success status gives an error that starts with "HTTP" and the code.
        /// </summary>
        public async Task<(bool success, List<PvsActivityPayment> payments, string error)> FetchRecentAsync(DateTime from, DateTime to, int limit)
        {
            var payments = new List<PvsActivityPayment>();
            try
            {
                // Only the first page is requested because the offset is always 0: with limit 50,
                // "?limit={limit}&offset={from_offset}" becomes "?limit=50&offset=0", so items
                // past the limit are not fetched even when they fall inside the date range.
                string url = activityUrl
                    .Replace("{limit}", limit.ToString(CultureInfo.InvariantCulture))
                    .Replace("{from_offset}", "0");
                // Any other method text, including null and compared without regard to case, is
                // sent as GET with no body.
                bool post = string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase);
                using (var request = new HttpRequestMessage(post ? HttpMethod.Post : HttpMethod.Get, url))
                {
                    if (post)
                    {
                        request.Content = new StringContent(bodyJson ?? "", Encoding.UTF8, "application/json");
                    }

                    // Settings' default "[]" is not an object, so it adds no header.
                    if (!string.IsNullOrWhiteSpace(headersJson) && JToken.Parse(headersJson) is JObject headers)
                    {
                        foreach (JProperty header in headers.Properties())
                        {
                            string value = header.Value.ToString();
                            // The request header collection refuses content headers such as
                            // Content-Type; those are moved onto the body instead. On a GET there
                            // is no body, so such a header is dropped.
                            if (!request.Headers.TryAddWithoutValidation(header.Name, value) && request.Content != null)
                            {
                                // Removed first because StringContent already carries
                                // Content-Type: application/json, and adding would not replace
                                // that value.
                                request.Content.Headers.Remove(header.Name);
                                request.Content.Headers.TryAddWithoutValidation(header.Name, value);
                            }
                        }
                    }

                    using (var response = await Http.SendAsync(request).ConfigureAwait(false))
                    {
                        // The body is read before the status check, but it is parsed only when the
                        // status is a success.
                        string content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        if (!response.IsSuccessStatusCode)
                        {
                            // For example, a 401 with reason phrase Unauthorized gives "HTTP 401
                            // Unauthorized", returned with the still empty list.
                            return (false, payments, $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}");
                        }

                        // Dates are kept as the text PVS sent.
                        var root = JsonConvert.DeserializeObject<JToken>(content, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
                        // An empty body deserializes to null, and any shape other than an array or
                        // an object with a "results" array gives no items; both cases still count
                        // as success.
                        var items = root as JArray ?? (root as JObject)?["results"] as JArray ?? new JArray();
                        // Array elements that are not objects are skipped.
                        foreach (JObject item in items.OfType<JObject>())
                        {
                            var payment = Read(item);
                            // An item whose date is missing or unreadable is dropped. A text with
                            // a UTC offset is converted to local time before the day is taken.
                            // Only calendar days are compared: with from at 2 PM Monday and to at
                            // 9 AM Wednesday, an item at 11 PM Wednesday is kept.
                            if (DateTime.TryParse(payment.Date, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date)
                                && date.Date >= from.Date && date.Date <= to.Date)
                            {
                                payments.Add(payment);
                            }
                        }
                    }
                }
                return (true, payments, null);
            }
            catch (Exception ex)
            {
                // A fresh empty list is returned, so items accepted before the failure are
                // discarded.
                return (false, new List<PvsActivityPayment>(), ex.Message);
            }
        }

        /// <summary>
        /// Each value falls back between two source names: date_created before date, amount before
        /// transaction_amount, payer name before payer email. A missing or null amount becomes 0,
        /// while an amount that cannot convert to a number throws and fails the whole fetch. The
        /// full item is kept in Raw.
        /// </summary>
        private static PvsActivityPayment Read(JObject item)
        {
            var payer = item["payer"] as JObject;
            return new PvsActivityPayment
            {
                Id = (string)item["id"],
                Date = (string)(item["date_created"] ?? item["date"]),
                Amount = (double?)(item["amount"] ?? item["transaction_amount"]) ?? 0,
                Currency = (string)item["currency_id"],
                Payer = (string)(payer?["name"] ?? payer?["email"]),
                OperationType = (string)item["operation_type"],
                Status = (string)item["status"],
                Raw = item
            };
        }
    }
}
