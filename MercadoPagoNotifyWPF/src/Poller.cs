/*
 * Runs one background loop that polls three sources in turn each round (Mercado Pago, PVS and
 * Totalcoin email), then waits 20 seconds. Each source is wrapped by Run, so an exception in one
 * is logged and the others still run. Store writes every payment to DB but hands one to MainWindow
 * through the UI dispatcher only when the insert added a row and the payment is not older than the
 * poller's start. Older new rows only set a flag that refreshes the list once per round. Cached
 * clients are rebuilt when the token or settings string they were built from changes. The
 * Totalcoin pause can be set from other threads, which is why its fields are volatile.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace MercadoPagoNotifyWPF
{
    /// <summary>
    /// Watches the payment sources in the background. Every round reads the settings again, so a
    /// save in Settings takes effect without a restart. Each payment is stored; only one that is
    /// new to the database and happened after the start is announced.
    /// </summary>
    public class Poller
    {
        private static readonly TimeSpan Interval = TimeSpan.FromSeconds(20);
        private readonly DB db;
        private readonly MainWindow mainWindow;
        /// <summary>
        /// Taken when the Poller is constructed. ReadTime gives local times, so Store compares
        /// local against local here.
        /// </summary>
        private readonly DateTime startedAt = DateTime.Now;
        private CancellationTokenSource stop;
        private Task loop = Task.CompletedTask;
        private MercadoPagoFetcher mercadoPago;
        private string mercadoPagoToken;
        /// <summary>
        /// The last PVS session state seen (null when healthy), kept so each state warns only once.
        /// </summary>
        private string pvsWarningState;
        private TotalcoinEmailProvider totalcoin;
        /// <summary>
        /// The settings string that the cached TotalcoinEmailProvider was built for.
        /// </summary>
        private string totalcoinSettingsInUse;
        private volatile bool totalcoinPaused;
        private volatile string totalcoinPausedSettings;
        private bool storedUnannounced;

        public Poller(DB db, MainWindow mainWindow, TTS tts)
        {
            this.db = db;
            this.mainWindow = mainWindow;
        }

        public Task StartAsync()
        {
            // While stop is set, a second call does nothing, so only one loop ever runs. Stop
            // never resets stop, so the same instance cannot be started again.
            if (stop == null)
            {
                stop = new CancellationTokenSource();
                // The loop runs on the thread pool. WaitForExitAsync hands out this task so a
                // caller can wait for the final dispose.
                loop = Task.Run(() => RunAsync(stop.Token));
            }
            return Task.CompletedTask;
        }

        public void Stop()
        {
            // This cancels the delay between rounds. A round already under way still finishes its
            // Mercado Pago and PVS polls, since only Totalcoin receives the token.
            stop?.Cancel();
        }

        public Task WaitForExitAsync()
        {
            return loop;
        }

        /// <summary>
        /// Pauses Totalcoin until StartTotalcoin, or until its account settings change, as a new
        /// Connect in Settings does.
        /// </summary>
        public void DisableTotalcoin()
        {
            // The settings string is captured before the flag is set, so later rounds compare
            // against what was current at the moment of the pause.
            totalcoinPausedSettings = TotalcoinSettings();
            totalcoinPaused = true;
        }

        public void StartTotalcoin()
        {
            totalcoinPaused = false;
        }

        public async Task ReauthorizeTotalcoinAsync(CancellationToken token)
        {
            // The OAuth flow runs against the same DB before the pause is cleared. If
            // authorization throws, StartTotalcoin is not reached and Totalcoin stays paused.
            await new GoogleOAuthGmailAuthProvider(db).AuthorizeAsync(token);
            StartTotalcoin();
        }

        /// <summary>
        /// Stores the Totalcoin payments of the mails delivered from `from` to `to` without
        /// announcing them.
        /// </summary>
        public async Task<TotalcoinHistorySyncResult> SyncTotalcoinHistoryAsync(DateTime from, DateTime to, CancellationToken token)
        {
            var result = new TotalcoinHistorySyncResult { From = from.Date, To = to.Date };
            // This uses its own provider, separate from the loop's cached one, and disposes it
            // when the scan ends.
            using (var provider = new TotalcoinEmailProvider(db, Logger.Sys))
            {
                foreach (var (externalId, payment, error) in await provider.FetchRangeAsync(from, to, token))
                {
                    result.EmailsScanned++;
                    if (error != null)
                    {
                        result.Failed++;
                    }
                    else if (payment != null)
                    {
                        result.TotalcoinMatched++;
                        // A payment counts as a duplicate when the same provider and id are
                        // already stored, for example one the live loop stored earlier.
                        if (db.InsertPayment(payment.Provider, externalId, payment.ReceivedAt, (double)payment.Amount, payment.Sender, payment.RawSource))
                            result.Inserted++;
                        else
                            result.Duplicates++;
                    }
                }
            }
            return result;
        }

        private async Task RunAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                // Sources run one after another, so a slow source delays the ones after it and the
                // next round.
                await Run("Mercado Pago", PollMercadoPagoAsync);
                await Run("PVS", PollPvsAsync);
                await Run("Totalcoin", () => PollTotalcoinAsync(token));
                // Payments stored without an announcement (earlier than the start) reach the list here.
                if (storedUnannounced)
                {
                    storedUnannounced = false;
                    // BeginInvoke queues UpdateDisplay on the UI thread without waiting for it,
                    // and the flag is cleared first.
                    _ = mainWindow.Dispatcher.BeginInvoke(new Action(mainWindow.UpdateDisplay));
                }
                try
                {
                    await Task.Delay(Interval, token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
            // Runs once the loop exits, so the cached provider is released when the poller stops.
            totalcoin?.Dispose();
        }

        private async Task Run(string source, Func<Task> poll)
        {
            try
            {
                await poll();
            }
            catch (Exception ex)
            {
                // Only the message is logged and nothing is rethrown, so the loop goes on to the
                // next source.
                Logger.Sys("Poller " + source + ": " + ex.Message);
            }
        }

        private HashSet<string> EnabledChannels()
        {
            // With no saved setting, all four channels are on. Entries are trimmed and matched
            // case-insensitively, so "QR, Card" enables qr and card. Empty entries such as those
            // from ",," are dropped.
            return new HashSet<string>(
                db.GetSetting("channels_enabled", "transfer,qr,card,pvs")
                    .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim()),
                StringComparer.OrdinalIgnoreCase);
        }

        private async Task PollMercadoPagoAsync()
        {
            var channels = EnabledChannels();
            string token = db.GetSetting("mp_token", "").Trim();
            // There is no API call when the token is blank or none of the three Mercado Pago
            // channels is on. Having only pvs enabled does not count.
            if (token.Length == 0 || !(channels.Contains(PaymentChannels.Transfer) || channels.Contains(PaymentChannels.Qr) || channels.Contains(PaymentChannels.Card)))
                return;
            // The fetcher is rebuilt only when the token changes, so one instance serves every
            // round until then.
            if (mercadoPago == null || mercadoPagoToken != token)
            {
                mercadoPago = new MercadoPagoFetcher(token);
                mercadoPagoToken = token;
            }

            foreach (JObject payment in await mercadoPago.FetchRecentAsync())
            {
                // Only approved payments whose derived channel is enabled are stored. For example,
                // an approved debit_card payment is skipped when card is off.
                if (!"approved".Equals((string)payment["status"], StringComparison.OrdinalIgnoreCase)
                    || !channels.Contains(MercadoPagoChannel(payment)))
                    continue;
                var payer = payment["payer"] as JObject;
                // With both names missing, the result is a single space, which Trim empties, so
                // the payer's email is used as sender instead.
                string name = ((string)payer?["first_name"] + " " + (string)payer?["last_name"]).Trim();
                // Mercado Pago rows use an empty provider, so their uniqueness rests on the
                // payment id alone. date_approved is preferred, with date_created as the fallback,
                // and a missing amount is stored as 0.
                Store("", (string)payment["id"], ReadTime(payment["date_approved"] ?? payment["date_created"]),
                    (double?)payment["transaction_amount"] ?? 0,
                    name.Length > 0 ? name : (string)payer?["email"],
                    (string)payment["description"]);
            }
        }

        private static string MercadoPagoChannel(JObject payment)
        {
            // Card payment types map to card, and bank_transfer maps to transfer. Any other type
            // falls through to operation_type: for example, account_money with money_transfer
            // gives transfer, and with any other operation it gives qr.
            switch ((string)payment["payment_type_id"])
            {
                case "credit_card":
                case "debit_card":
                case "prepaid_card":
                    return PaymentChannels.Card;
                case "bank_transfer":
                    return PaymentChannels.Transfer;
            }
            return (string)payment["operation_type"] == "money_transfer" ? PaymentChannels.Transfer : PaymentChannels.Qr;
        }

        private async Task PollPvsAsync()
        {
            var channels = EnabledChannels();
            string url = db.GetSetting("pvs_activity_url", "").Trim();
            // PVS needs three things: its own switch set to true, the pvs channel enabled, and a
            // non-blank activity URL.
            if (!db.GetSetting("pvs_enabled", "false").Equals("true", StringComparison.OrdinalIgnoreCase)
                || !channels.Contains(PaymentChannels.Pvs) || url.Length == 0)
                return;

            string headers = db.GetSetting("pvs_headers_json", "[]");
            // A stored expiry, parsed round-trip and converted to UTC, takes priority. Without
            // one, the expiry is read from the imported headers.
            PvsSessionInfo session = DateTime.TryParse(db.GetSetting("pvs_session_expires_at", ""), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime expiresAt)
                ? new PvsSessionInfo { ExpiresAtUtc = expiresAt.ToUniversalTime() }
                : PvsCurlImporter.InspectSession(headers);
            var fetcher = new PvsActivityFetcher(url, db.GetSetting("pvs_http_method", "GET"), headers, db.GetSetting("pvs_body_json", ""));
            // This fetches only today's activity, which matches GetTodayPayments' range.
            var (success, payments, error) = await fetcher.FetchRecentAsync(DateTime.Today, DateTime.Today, 50);

            // An error starting with HTTP 401 or 403 marks the session as rejected. That state is
            // checked before the expired and expires-soon states.
            bool rejected = !success && error != null && (error.StartsWith("HTTP 401") || error.StartsWith("HTTP 403"));
            // The expiry time is part of the state string, so importing a new session with a
            // different expiry makes a new state and can warn again.
            string state = rejected ? "rejected"
                : session.IsExpired ? "expired " + session.ExpiresAtUtc
                : session.ExpiresSoon ? "soon " + session.ExpiresAtUtc
                : null;
            // Warned once per state, not every round.
            if (state != null && state != pvsWarningState)
            {
                string text = (rejected ? "PVS rechazó la sesión (" + error + "). " : "Sesión de PVS: ") + session.FormatForUser() + ". Volvé a importar el curl en Configuración.";
                _ = mainWindow.Dispatcher.BeginInvoke(new Action(() => mainWindow.ShowPvsSessionWarning(text)));
            }
            // The state is saved even when it is null, so after a healthy round the same problem
            // warns again when it returns.
            pvsWarningState = state;
            if (!success)
            {
                Logger.Sys("Poller PVS: " + error);
                return;
            }

            var statuses = new HashSet<string>(
                db.GetSetting("pvs_success_statuses", "1, 2").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()),
                StringComparer.OrdinalIgnoreCase);
            // A null status is compared as an empty string. Stored rows use the fixed provider
            // "pvs-pvs" and the operation type as their concept.
            foreach (var payment in payments.Where(p => statuses.Contains(p.Status ?? "")))
            {
                Store("pvs-pvs", payment.Id, ReadTime(payment.Date), payment.Amount, payment.Payer, payment.OperationType);
            }
        }

        private async Task PollTotalcoinAsync(CancellationToken token)
        {
            // Turning Totalcoin off disposes the cached provider, so turning it back on builds a
            // new one.
            if (!db.GetSetting("totalcoin_enabled", "false").Equals("true", StringComparison.OrdinalIgnoreCase))
            {
                totalcoin?.Dispose();
                totalcoin = null;
                return;
            }
            string settings = TotalcoinSettings();
            // A paused Totalcoin resumes by itself when the settings string differs from the one
            // captured at pause, for example after Connect saves a new token.
            if (totalcoinPaused && totalcoinPausedSettings != settings)
                totalcoinPaused = false;
            // When paused or when the settings changed, the cached provider is dropped. If paused,
            // nothing more happens this round.
            if (totalcoinPaused || totalcoinSettingsInUse != settings)
            {
                totalcoin?.Dispose();
                totalcoin = null;
                if (totalcoinPaused)
                    return;
            }

            if (totalcoin == null)
            {
                totalcoin = new TotalcoinEmailProvider(db, Logger.Sys);
                totalcoinSettingsInUse = settings;
            }
            try
            {
                // Entries without a payment are skipped here, and so are their error values.
                foreach (var (externalId, payment, error) in await totalcoin.FetchNewAsync(token))
                {
                    if (payment != null)
                        Store(payment.Provider, externalId, payment.ReceivedAt, (double)payment.Amount, payment.Sender, payment.RawSource);
                }
            }
            catch (Exception ex) when (totalcoin.IsAuthenticationRequired(ex))
            {
                Logger.Sys("Poller Totalcoin: " + ex.Message);
                DisableTotalcoin();
                mainWindow.ShowTotalcoinAuthenticationRequired();
            }
        }

        /// <summary>
        /// The settings of the Totalcoin account; a change resumes a paused Totalcoin.
        /// </summary>
        private string TotalcoinSettings()
        {
            // Joins the five values with "|", for example enabled|mode|email|token|password. A
            // change in any one of them gives a different string.
            return string.Join("|",
                db.GetSetting("totalcoin_enabled", "false"),
                db.GetSetting("totalcoin_auth_mode", "oauth"),
                db.GetSetting(DB.GmailUserEmail, ""),
                db.GetSetting(DB.GmailTokenProtected, ""),
                db.GetSetting(DB.GmailAppPasswordProtected, ""));
        }

        private void Store(string provider, string externalId, DateTime paidAt, double amount, string sender, string concept)
        {
            // Blank ids are dropped before the insert. An insert that adds no row stops here, so a
            // payment returned in every round is announced at most once.
            if (string.IsNullOrWhiteSpace(externalId)
                || !db.InsertPayment(provider, externalId, paidAt, amount, sender, concept))
                return;
            // For example, if the poller started at 10:00, a payment from 09:55 first seen at
            // 10:00:20 is stored and refreshes the list, but it is not announced.
            if (paidAt < startedAt)
            {
                storedUnannounced = true;
                return;
            }

            var pay = new Dictionary<string, object>
            {
                ["total"] = amount,
                ["metodo"] = provider ?? "",
                ["emisor"] = sender ?? "",
                ["fecha"] = paidAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
            };
            // The dictionary is built on the loop thread and passed to OnNewPayment on the UI
            // thread. BeginInvoke does not wait for it.
            _ = mainWindow.Dispatcher.BeginInvoke(new Action(() => mainWindow.OnNewPayment(pay)));
        }

        /// <summary>
        /// A payment's time as local time; now when it is missing or unreadable.
        /// </summary>
        private static DateTime ReadTime(object value)
        {
            // Newtonsoft usually parses ISO date strings into a DateTime held in a JValue, so the
            // value is unwrapped first.
            if (value is JValue json)
                value = json.Value;
            // A UTC time is converted to local. An Unspecified or Local time is taken as it is.
            if (value is DateTime date)
                return date.Kind == DateTimeKind.Utc ? date.ToLocalTime() : date;
            if (value is DateTimeOffset offset)
                return offset.LocalDateTime;
            // A null, a number or an unreadable string falls back to now. That time is after
            // startedAt, so such a payment is announced when new.
            return DateTime.TryParse(value as string, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsed) ? parsed : DateTime.Now;
        }
    }
}
