/*
 * Builds a PaymentEvent from a MIME email when the email passes a staged check. Both Parse and
 * IsTotalcoinPaymentEmail take the text body, or the HTML body when the text body is blank,
 * flatten it through NormalizeBody, and ask GetTotalcoinDetectionStatus for a status. Only the
 * status equal to qn.jU() counts as a match. Parse then reads the amount with the Monto pattern
 * and ArgentineCurrencyParser, and the sender with two fallback patterns. The three compiled
 * regexes are static and shared by every call.
 */
using System;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using HtmlAgilityPack;
using MimeKit;
using ma;

namespace MercadoPagoNotifyWPF
{
    public sealed class TotalcoinEmailParser : IEmailPaymentParser
    {
        private static readonly Regex SenderLine = new Regex(
            qn.Ka(),
            RegexOptions.Compiled);
        private static readonly Regex SentBy = new Regex(
            qn.KB(),
            RegexOptions.Compiled);
        private static readonly Regex Monto = new Regex(
            qn.Kb(),
            RegexOptions.Compiled);

        /// <summary>
        /// Returns null for a null message, a failed detection, no amount match or an amount that
        /// won't parse. It has no throw of its own.
        /// </summary>
        public PaymentEvent Parse(MimeMessage message, string externalId)
        {
            if (message is null)
            {
                return null;
            }

            var normalizedBody = NormalizeBody(GetVisibleBody(message));

            if (GetTotalcoinDetectionStatus(message, normalizedBody) != qn.jU())
            {
                return null;
            }

            var montoMatch = Monto.Match(normalizedBody);

            if (!montoMatch.Success)
            {
                return null;
            }

            // Group 1 of Monto holds the amount text. If TryParse fails, the email is dropped
            // rather than reported with a zero amount.
            if (!ArgentineCurrencyParser.TryParse(montoMatch.Groups[1].Value, out var amount))
            {
                return null;
            }

            var sender = GetSenderName(normalizedBody);

            // Account falls back to qn.N() when there is no To mailbox. A Date equal to MinValue
            // is treated as absent, so the local current time is used.
            return new PaymentEvent
            {
                Provider = qn.Cq(),
                ProviderDisplayName = qn.ih(),
                Account = message.To?.Mailboxes?.FirstOrDefault()?.Address ?? qn.N(),
                Amount = amount,
                Currency = qn.w(),
                Sender = sender,
                ReceivedAt = message.Date == DateTimeOffset.MinValue
                    ? DateTime.Now
                    : message.Date.LocalDateTime,
                ExternalId = externalId,
                SourceType = qn.ju(),
                RawSource = qn.jV() + message.Subject
            };
        }

        public bool IsTotalcoinPaymentEmail(MimeMessage message)
        {
            if (message is null)
            {
                return false;
            }

            var normalizedBody = NormalizeBody(GetVisibleBody(message));

            return GetTotalcoinDetectionStatus(message, normalizedBody) == qn.jU();
        }

        /// <summary>
        /// The checks run in a fixed order, and the status of the first one that fails is returned.
        /// The searchable text is lowercased and searched with an ordinal Contains, so qn.Cq() only
        /// matches if it is itself lowercase. The other three markers are looked for in the body
        /// alone, ignoring case.
        /// </summary>
        private string GetTotalcoinDetectionStatus(MimeMessage message, string body)
        {
            var searchable = string.Join(
                            qn.I(),
                            message.From?.ToString(),
                message.Headers[qn.jv()],
                message.ReplyTo?.ToString(),
                message.Subject,
                body)
                .ToLowerInvariant();

            if (!searchable.Contains(qn.Cq()))
            {
                return qn.jW();
            }

            if (body.IndexOf(qn.jw(), StringComparison.OrdinalIgnoreCase) < 0)
            {
                return qn.jX();
            }

            if (body.IndexOf(qn.jx(), StringComparison.OrdinalIgnoreCase) < 0)
            {
                return qn.jY();
            }

            if (body.IndexOf(qn.Gh(), StringComparison.OrdinalIgnoreCase) < 0)
            {
                return qn.jy();
            }

            return qn.jU();
        }

        /// <summary>
        /// SentBy is tried only when SenderLine fails. If neither matches, qn.eU() is returned.
        /// </summary>
        private string GetSenderName(string body)
        {
            var match = SenderLine.Match(body);

            if (match.Success)
            {
                return match.Groups[1].Value.Trim();
            }

            var senderMatch = SentBy.Match(body);

            return senderMatch.Success
                ? senderMatch.Groups[1].Value.Trim()
                : qn.eU();
        }

        private string GetVisibleBody(MimeMessage message)
        {
            if (!string.IsNullOrWhiteSpace(message.TextBody))
            {
                return message.TextBody;
            }

            // HtmlBody may be null here, so qn.N() stands in.
            return message.HtmlBody ?? qn.N();
        }

        public static string NormalizeBody(string body)
        {
            if (string.IsNullOrWhiteSpace(body))
            {
                return qn.N();
            }

            // Any '<' triggers HTML parsing, including a plain-text body that merely contains that
            // character.
            if (body.IndexOf('<') >= 0)
            {
                var doc = new HtmlDocument();
                doc.LoadHtml(body);

                // SelectNodes returns null when nothing matches, hence the empty fallback. The
                // qn.Cw() text is appended inside each selected node, so it follows that node's
                // content in InnerText.
                foreach (var node in doc.DocumentNode.SelectNodes(qn.jZ()) ?? Enumerable.Empty<HtmlNode>())
                {
                    node.AppendChild(doc.CreateTextNode(qn.Cw()));
                }

                body = doc.DocumentNode.InnerText;
            }

            // HtmlDecode runs after InnerText is read because InnerText leaves entities encoded.
            // Non-breaking spaces become plain spaces so the later patterns see them as spaces.
            body = WebUtility.HtmlDecode(body).Replace('\u00A0', ' ');
            body = Regex.Replace(body, qn.jz(), qn.I());

            return Regex.Replace(body, qn.KA(), qn.Cw()).Trim();
        }
    }
}
