/*
 * Shows today's stored payments with a total, saves a player name setting and runs a Totalcoin
 * history sync over a chosen day range. The owner supplies the database together with pause,
 * resume and sync callbacks. A sync pauses the regular Totalcoin reading and awaits the callback
 * with a token that closing the window cancels. Whatever the outcome, it then resumes the reading
 * and reloads the list.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace MercadoPagoNotifyWPF
{
    public partial class StatsWindow : Window
    {
        private readonly DB db;
        private readonly Action pauseTotalcoin;
        private readonly Action resumeTotalcoin;
        private readonly Func<DateTime, DateTime, CancellationToken, Task<TotalcoinHistorySyncResult>> syncTotalcoinHistory;
        /// <summary>
        /// Non-null only while a sync runs; OnClosed cancels through it.
        /// </summary>
        private CancellationTokenSource syncCancellation;

        /// <summary>
        /// Raised after the trimmed player name is written to the database.
        /// </summary>
        public event Action SettingsSaved;

        public StatsWindow(DB db, TTS tts, Action pauseTotalcoin, Action resumeTotalcoin,
            Func<DateTime, DateTime, CancellationToken, Task<TotalcoinHistorySyncResult>> syncTotalcoinHistory)
        {
            InitializeComponent();
            this.db = db;
            this.pauseTotalcoin = pauseTotalcoin;
            this.resumeTotalcoin = resumeTotalcoin;
            this.syncTotalcoinHistory = syncTotalcoinHistory;
            txtPlayerName.Text = db.GetSetting("playerName", string.Empty);
            // The picked range starts as the seven days before today, through today.
            dpFrom.SelectedDate = DateTime.Today.AddDays(-7);
            dpTo.SelectedDate = DateTime.Today;
            RefreshStats();
        }

        public void RefreshStats()
        {
            // Returns quietly once the database is disposed, so a late refresh, such as the one in
            // the sync's finally block, does not touch a closed database.
            if (db == null || db.IsDisposed) return;
            var payments = db.GetTodayPayments();
            // Rows are read by position: 1 is the time text, 2 the amount as a double, 3 the
            // sender and 4 the provider, with a null or empty provider shown as Mercado Pago. An
            // amount of 1234.5 shows as 1,234.50 under en-US. A time text that DateTime.Parse
            // cannot read throws here.
            lstPayments.ItemsSource = payments.Select(p => new
            {
                Time = DateTime.Parse((string)p[1]).ToString("HH:mm"),
                Amount = ((double)p[2]).ToString("N2", CultureInfo.CurrentCulture),
                Provider = string.IsNullOrEmpty((string)p[4]) ? "Mercado Pago" : (string)p[4],
                Sender = (string)p[3]
            }).ToList();
            // The total comes from its own query, not from adding up the rows shown.
            txtSummary.Text = string.Format(CultureInfo.CurrentCulture, "Hoy: {0} pago(s) — Total ${1:N2}", payments.Count, db.GetTodayTotal());
        }

        public void MaximizeToWorkArea()
        {
            // Fills the work area by setting position and size rather than WindowState.Maximized,
            // so the taskbar stays visible and the window remains Normal.
            Rect area = SystemParameters.WorkArea;
            WindowState = WindowState.Normal;
            Left = area.Left;
            Top = area.Top;
            Width = area.Width;
            Height = area.Height;
        }

        private void SavePlayerName_Click(object sender, RoutedEventArgs e)
        {
            // Trimmed, so an entry of only spaces saves an empty name.
            db.SaveSetting("playerName", txtPlayerName.Text.Trim());
            SettingsSaved?.Invoke();
        }

        private async void SyncHistory_Click(object sender, RoutedEventArgs e)
        {
            if (dpFrom.SelectedDate == null || dpTo.SelectedDate == null)
            {
                txtSyncStatus.Text = "Elegí las dos fechas.";
                return;
            }

            // Disabled so a second sync cannot start while one runs, because syncCancellation
            // holds only one source.
            btnSync.IsEnabled = false;
            txtSyncStatus.Text = "Sincronizando correos de Totalcoin...";
            syncCancellation = new CancellationTokenSource();
            // The poller's Totalcoin reading is paused while the history is read.
            pauseTotalcoin?.Invoke();
            try
            {
                var result = await syncTotalcoinHistory(dpFrom.SelectedDate.Value, dpTo.SelectedDate.Value, syncCancellation.Token);
                txtSyncStatus.Text = string.Format(CultureInfo.CurrentCulture,
                    "Del {0:dd/MM/yyyy} al {1:dd/MM/yyyy}: {2} correo(s) revisado(s), {3} de Totalcoin, {4} nuevo(s), {5} repetido(s), {6} con error.",
                    result.From, result.To, result.EmailsScanned, result.TotalcoinMatched, result.Inserted, result.Duplicates, result.Failed);
            }
            catch (OperationCanceledException)
            {
                txtSyncStatus.Text = "Sincronización cancelada.";
            }
            catch (Exception ex)
            {
                txtSyncStatus.Text = "No se pudo sincronizar: " + ex.Message;
            }
            finally
            {
                // Runs on success, cancellation and failure, so the regular reading is never left
                // paused. Once the source is cleared here, closing the window cancels nothing.
                resumeTotalcoin?.Invoke();
                syncCancellation.Dispose();
                syncCancellation = null;
                btnSync.IsEnabled = true;
                RefreshStats();
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // Signals a running sync through its token; the awaiting handler then reaches its
            // catch and finally blocks.
            syncCancellation?.Cancel();
            base.OnClosed(e);
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is called only in the Normal state; MaximizeToWorkArea keeps that state, so
            // a window filled that way can still be dragged.
            if (e.ButtonState == MouseButtonState.Pressed && WindowState == WindowState.Normal)
                DragMove();
        }
    }
}
