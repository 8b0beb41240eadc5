/*
 * Plain data holder for one payment activity entry: identifier, date text, amount, currency,
 * payer, operation type and status, with the source JSON object kept in Raw.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Net.Http.Headers;

namespace MercadoPagoNotifyWPF
{
    public class PvsActivityPayment
    {
        public string Id { get; set; }
        public string Date { get; set; }
        public double Amount { get; set; }
        public string Currency { get; set; }
        public string Payer { get; set; }
        public string OperationType { get; set; }
        public string Status { get; set; }
        public JObject Raw { get; set; }
    }
}
