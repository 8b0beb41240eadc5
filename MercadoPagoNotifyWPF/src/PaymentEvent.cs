/*
 * Property-only record of one received payment: provider and account, amount and currency, sender,
 * receive time, external id, and the raw source with its type.
 */
using System;

namespace MercadoPagoNotifyWPF
{
    public sealed class PaymentEvent
    {
        public string Provider { get; set; }
        public string ProviderDisplayName { get; set; }
        public string Account { get; set; }
        public decimal Amount { get; set; }
        public string Currency { get; set; }
        public string Sender { get; set; }
        public DateTime ReceivedAt { get; set; }
        public string ExternalId { get; set; }
        public string RawSource { get; set; }
        public string SourceType { get; set; }
    }
}
