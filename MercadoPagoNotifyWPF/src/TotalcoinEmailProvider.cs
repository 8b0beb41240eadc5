/*
 * Connects to Gmail over IMAP with MailKit and turns INBOX messages into parse results, either for
 * mail new since the previous call or for a range of days. One ImapClient stays open between
 * calls. OpenInboxAsync reconnects and signs in again only when needed, and every fetch that fails
 * disconnects, so the next call starts fresh. FetchNewAsync remembers the folder's UIDVALIDITY and
 * the highest UID it has returned. Each message is parsed on its own, so a mail that fails to
 * parse becomes an error entry instead of failing the batch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;

namespace MercadoPagoNotifyWPF
{
    /// <summary>
    /// Outcome of TestConnectionAsync: a flag plus a Spanish message for the user.
    /// </summary>
    public sealed class TotalcoinConnectionResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Reads the Totalcoin notices from the Gmail INBOX over IMAP, signed in by the provider that
    /// "totalcoin_auth_mode" picks. Each mail comes back with its Message-Id, the parsed payment
    /// (null when it is not a Totalcoin payment) and the parse error, if any.
    /// </summary>
    public sealed class TotalcoinEmailProvider : IDisposable
    {
        private readonly Action<string> log;
        private readonly IGmailAuthProvider auth;
        private readonly IEmailPaymentParser parser = new TotalcoinEmailParser();
        /// <summary>
        /// One connection reused across calls; ImapClient runs one command at a time, so fetches on
        /// the same provider must not overlap.
        /// </summary>
        private readonly ImapClient client = new ImapClient();
        /// <summary>
        /// UIDVALIDITY of the INBOX when lastUid was taken; when the server reports another value,
        /// the old UIDs no longer name the same mails, so lastUid is cleared.
        /// </summary>
        private uint uidValidity;
        /// <summary>
        /// Highest UID returned so far by FetchNewAsync; null means the next call reads from today.
        /// FetchRangeAsync neither reads nor changes it.
        /// </summary>
        private UniqueId? lastUid;

        public TotalcoinEmailProvider(DB db, Action<string> log)
        {
            this.log = log;
            // Any value other than "password", compared without regard to case and including the
            // default, selects OAuth. The choice is fixed for the life of this provider.
            auth = db.GetSetting("totalcoin_auth_mode", "oauth").Equals("password", StringComparison.OrdinalIgnoreCase)
                ? new AppPasswordGmailAuthProvider(db)
                : new GoogleOAuthGmailAuthProvider(db);
        }

        public bool IsAuthenticationRequired(Exception error)
        {
            return auth.IsAuthenticationRequired(error);
        }

        public async Task<TotalcoinConnectionResult> TestConnectionAsync()
        {
            try
            {
                var inbox = await OpenInboxAsync(CancellationToken.None).ConfigureAwait(false);
                return new TotalcoinConnectionResult
                {
                    Success = true,
                    Message = "Conexión con Gmail correcta: " + inbox.Count + " correo(s) en la bandeja de entrada."
                };
            }
            catch (Exception ex)
            {
                // Dropping a half-open connection makes the next call connect and sign in from
                // scratch.
                Disconnect();
                return new TotalcoinConnectionResult { Success = false, Message = "No se pudo conectar con Gmail: " + ex.Message };
            }
        }

        /// <summary>
        /// The mails that arrived since the last call; the first call reads today's mails.
        /// </summary>
        public async Task<List<(string externalId, PaymentEvent payment, Exception error)>> FetchNewAsync(CancellationToken token)
        {
            try
            {
                var inbox = await OpenInboxAsync(token).ConfigureAwait(false);
                if (inbox.UidValidity != uidValidity)
                {
                    uidValidity = inbox.UidValidity;
                    lastUid = null;
                }
                // With lastUid 120 the search asks for UIDs from 121 to the highest possible. With
                // no lastUid it asks the server for mail delivered after today's start.
                SearchQuery query = lastUid.HasValue
                    ? SearchQuery.Uids(new UniqueIdRange(new UniqueId(lastUid.Value.Id + 1), UniqueId.MaxValue))
                    : SearchQuery.DeliveredAfter(DateTime.Today);
                // Filtered again because an IMAP range such as 121:* always includes the highest
                // existing UID, even when that UID is below 121. Without this, the last mail
                // already read would come back when nothing new has arrived.
                var uids = (await inbox.SearchAsync(query, token).ConfigureAwait(false))
                    .Where(uid => !lastUid.HasValue || uid.Id > lastUid.Value.Id)
                    .ToList();
                // Mails are read before lastUid moves, so if reading throws, the same UIDs are
                // searched again on the next call. After reading UIDs 121 and 125, lastUid becomes
                // 125.
                var mails = await ReadAsync(inbox, uids, token).ConfigureAwait(false);
                if (uids.Count > 0)
                    lastUid = uids.Max();
                return mails;
            }
            catch
            {
                Disconnect();
                throw;
            }
        }

        /// <summary>
        /// The mails delivered from `from` to `to`, whole days.
        /// </summary>
        public async Task<List<(string externalId, PaymentEvent payment, Exception error)>> FetchRangeAsync(DateTime from, DateTime to, CancellationToken token)
        {
            try
            {
                var inbox = await OpenInboxAsync(token).ConfigureAwait(false);
                // Times of day are dropped: a range from the 3rd to the 5th searches mail
                // delivered after the 3rd and before the 6th, so mail of the 5th is included.
                var query = SearchQuery.DeliveredAfter(from.Date).And(SearchQuery.DeliveredBefore(to.Date.AddDays(1)));
                var uids = await inbox.SearchAsync(query, token).ConfigureAwait(false);
                return await ReadAsync(inbox, uids, token).ConfigureAwait(false);
            }
            catch
            {
                Disconnect();
                throw;
            }
        }

        private async Task<List<(string externalId, PaymentEvent payment, Exception error)>> ReadAsync(IMailFolder inbox, IList<UniqueId> uids, CancellationToken token)
        {
            var mails = new List<(string externalId, PaymentEvent payment, Exception error)>();
            // Fetched one message at a time in ascending UID order.
            foreach (var uid in uids.OrderBy(uid => uid.Id))
            {
                var message = await inbox.GetMessageAsync(uid, token).ConfigureAwait(false);
                // A mail without a Message-Id header falls back to its UID as text, which names
                // the same mail only while UIDVALIDITY is unchanged.
                string externalId = message.MessageId ?? uid.ToString();
                // Only parsing is inside the try: a failure to fetch a message still ends the
                // whole call, while a parse error is logged and returned with a null payment.
                try
                {
                    mails.Add((externalId, parser.Parse(message, externalId), null));
                }
                catch (Exception ex)
                {
                    log?.Invoke("Totalcoin: no se pudo leer el correo " + externalId + ": " + ex.Message);
                    mails.Add((externalId, null, ex));
                }
            }
            return mails;
        }

        private async Task<IMailFolder> OpenInboxAsync(CancellationToken token)
        {
            // Signs in again when the socket has dropped or the session is not authenticated,
            // asking the auth provider for credentials before connecting.
            if (!client.IsConnected || !client.IsAuthenticated)
            {
                var session = await auth.AuthenticateAsync(token).ConfigureAwait(false);
                if (!client.IsConnected)
                    await client.ConnectAsync("imap.gmail.com", 993, SecureSocketOptions.SslOnConnect, token).ConfigureAwait(false);
                // OAuth signs in with XOAUTH2 and the access token; the other mode passes the same
                // AccessToken field as a plain password.
                if (session.Mode == GmailAuthMode.OAuth)
                    await client.AuthenticateAsync(new SaslMechanismOAuth2(session.Email, session.AccessToken), token).ConfigureAwait(false);
                else
                    await client.AuthenticateAsync(session.Email, session.AccessToken, token).ConfigureAwait(false);
            }
            // Opened read-only, so fetching messages cannot change their flags.
            if (!client.Inbox.IsOpen)
                await client.Inbox.OpenAsync(FolderAccess.ReadOnly, token).ConfigureAwait(false);
            return client.Inbox;
        }

        private void Disconnect()
        {
            try
            {
                // Errors during logout are swallowed so Disconnect can run inside the catch blocks
                // above without replacing the exception they rethrow.
                if (client.IsConnected)
                    client.Disconnect(true);
            }
            catch { }
        }

        public void Dispose()
        {
            // Logs out before disposing the client.
            Disconnect();
            client.Dispose();
        }
    }
}
