/*
 * Runs a small always-on-top payment display window. It shows today's stored payments and reacts
 * to each new payment the poller reports with a receipt popup, a flash, a sound or spoken amount,
 * and pet experience. It also manages pet companion windows, the classic and neon themes, saving
 * the window position, session and device heartbeats, update checks, and the logout and exit
 * paths. The Loaded handler creates the DB first because nearly every other step reads settings
 * through db.GetSetting with string defaults. The flags isExiting, isLoggingOut and
 * shutdownRequested are shared by timers, callbacks and both shutdown paths. Those paths stop the
 * timers and the poller before disposing db and the other services.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Timers;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Globalization;

namespace MercadoPagoNotifyWPF
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// These are the only two values receiptTheme ever holds. NormalizeReceiptTheme maps any
        /// stored text that is not "neon" back to "classic".
        /// </summary>
        private const string ReceiptThemeClassic = "classic";
        private const string ReceiptThemeNeon = "neon";

        private DB db;
        private TTS tts;
        private PaymentSoundPlayer soundPlayer;
        private Poller poller;
        /// <summary>
        /// Holds one settings window. SettingsBtn_Click reuses it while it is still loaded and
        /// builds a new one once it has been unloaded.
        /// </summary>
        private SettingsWindow settingsWindow;
        private StatsWindow statsWindow;
        /// <summary>
        /// Holds at most one receipt popup. ShowPaymentPopup closes the previous popup before
        /// creating the next, and PaymentPopupWindow_Closed clears this field.
        /// </summary>
        private PaymentPopupWindow paymentPopupWindow;
        /// <summary>
        /// Points at the primary pet, normally the first entry of petWindows. CleanupPetWindows,
        /// ClosePetWindows and the Closed handlers reassign it whenever the list changes.
        /// </summary>
        private PetWindow petWindow;
        /// <summary>
        /// Holds every open pet window: one for a single character, or up to 12 for the "quantity"
        /// selection. Code reaches it through ForEachPetWindow, which works on a snapshot so that
        /// windows closing mid-loop do not break the loop.
        /// </summary>
        private readonly List<PetWindow> petWindows = new List<PetWindow>();
        private NotifyIconWrapper notifyIconWrapper;
        private TrayMenuWindow mainContextMenuWindow;
        private DispatcherTimer membershipTimer;
        private DispatcherTimer deviceHeartbeatTimer;
        private DispatcherTimer activityPetTimer;
        private DispatcherTimer petProgressTimer;
        private DispatcherTimer updateCheckTimer;
        /// <summary>
        /// Once set, it makes timer ticks, payment callbacks and position saves return early, and
        /// it lets OnClosing pass a real close through. It is never cleared.
        /// </summary>
        private bool isExiting = false;
        /// <summary>
        /// Holds 0 or 1 and is switched with Interlocked.Exchange, so only the first call to
        /// ExitApplicationAsync runs the shutdown sequence.
        /// </summary>
        private int shutdownRequested = 0;
        /// <summary>
        /// Holds 0 or 1 and is set through Interlocked so the reauthorization prompt is queued
        /// once. Only a successful ReauthorizeTotalcoinAsync puts it back to 0.
        /// </summary>
        private int totalcoinAuthPromptShown = 0;
        private GoogleReauthorizationWindow totalcoinAuthPrompt;
        private bool isLoggingOut = false;
        private UpdateInfo pendingUpdate;
        /// <summary>
        /// Counts one-minute progress ticks from 0 to 5. On the fifth tick the pets earn one
        /// experience point and the count restarts.
        /// </summary>
        private int petOnlineTickMinutes = 0;
        /// <summary>
        /// Starts true so the first tick that sees the user active counts as a change from idle to
        /// active.
        /// </summary>
        private bool wasUserIdle = true;
        /// <summary>
        /// Set when pets were hidden to make room for the stats window. The stats window's Closed
        /// handler shows them again and clears the flag.
        /// </summary>
        private bool restorePetAfterStats = false;
        /// <summary>
        /// Keeps StartMainThemeAnimations idempotent. It is cleared only by
        /// StopMainThemeAnimations.
        /// </summary>
        private bool mainThemeAnimationsStarted = false;
        private bool headerBreathingStarted = false;
        /// <summary>
        /// While this is true, OnLocationChanged only records the position. Pet repositioning and
        /// saving wait until EndMainWindowDrag.
        /// </summary>
        private bool isDraggingMainWindow = false;
        private bool resumeMainThemeAnimationsAfterDrag = false;
        /// <summary>
        /// Reset to 0 by each successful heartbeat. Reaching 6 forces a logout.
        /// </summary>
        private int consecutiveDeviceHeartbeatFailures = 0;
        /// <summary>
        /// These three timestamps start at DateTime.MinValue, so the first throttle check against
        /// each one passes at once.
        /// </summary>
        private DateTime lastPetActivityBubbleAt = DateTime.MinValue;
        private DateTime lastPetCompanionChatAt = DateTime.MinValue;
        private DateTime lastQuantityBabyRefreshAt = DateTime.MinValue;

        /// <summary>
        /// Created lazily by QueuePositionSave as a one-shot 800 ms debounce. It fires on a
        /// thread-pool thread, not on the UI thread.
        /// </summary>
        private System.Timers.Timer _positionSaveTimer;
        /// <summary>
        /// Updated by every location change and at the end of each drag. SaveWindowPosition and
        /// ExitApplicationAsync persist it.
        /// </summary>
        private Point _lastPosition;
        private string receiptTheme = ReceiptThemeClassic;

        public MainWindow()
        {
            InitializeComponent();
        }

        // ============================ CICLO DE VIDA ============================

        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // db must exist before LoadPosition and the timers start, because all of them read
                // settings from it.
                db = new DB();
                LoadPosition();
                LoadMemberAccount();
                StartMembershipTimer();
                StartDeviceHeartbeat();
                StartActivityPetTimer();
                StartPetProgressTimer();
                StartUpdateMonitor();

                // The voice and the language both come from stored settings. The language defaults
                // to "es-AR" when none is saved.
                tts = new TTS(db.GetSetting("voice", string.Empty));
                tts.Language = db.GetSetting("language", "es-AR");
                soundPlayer = new PaymentSoundPlayer();

                // Tray icon + poller
                notifyIconWrapper = new NotifyIconWrapper(
                    this,
                    () => OpenStatsWindow(),
                    () => CheckForUpdatesManually(),
                    () => Logout(),
                    () => ExitFromMenu());

                // The poller gets the same db and tts instances and a reference to this window,
                // which exposes OnNewPayment and the warning and prompt methods as public entry
                // points.
                poller = new Poller(db, this, tts);

                // Fills the label with today's stored payments before the poller starts, so the
                // window is not blank while the first poll runs.
                UpdateDisplay(); // muestra últimos pagos guardados

                ShowOrHideCompanion();
                await poller.StartAsync();

                // An empty playerName setting opens the stats window, but only after StartAsync
                // has completed.
                if (string.IsNullOrEmpty(db.GetSetting("playerName", string.Empty))) OpenStatsWindow();
            }
            catch
            {
                // Any failure in this chain ends in this single message box. Services created
                // before the failing step keep running.
                MessageBox.Show("Error al iniciar el sistema. Reintento mÃ¡s tarde.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }


        // ============================ UI Y SETTINGS ============================

        private void LoadPosition()
        {
            // All reads share one try block, so a single unparseable value skips every later step,
            // including the theme, header breathing and pet refresh.
            try
            {
                // Width, height and position use int.Parse with the current culture, while the
                // font size and opacity use the invariant culture.
                this.Width = int.Parse(db.GetSetting("win_width", "480"));
                this.Height = int.Parse(db.GetSetting("win_height", "121"));
                Left = int.Parse(db.GetSetting("hostLeft", "1200"));
                Top = int.Parse(db.GetSetting("hostTop", "200"));
                lblDisplay.FontSize = double.Parse(db.GetSetting("font_size", "18"), CultureInfo.InvariantCulture);
                double savedOpacity = double.Parse(db.GetSetting("window_opacity", "0.9"), CultureInfo.InvariantCulture);
                // Opacity is clamped to the range 0.5 to 1.0. For example, a stored 0.3 is applied
                // as 0.5 and a stored 1.4 as 1.0.
                ApplyOpacity(Math.Max(0.5, Math.Min(1.0, savedOpacity)));
                receiptTheme = NormalizeReceiptTheme(db.GetSetting("receiptTheme", ReceiptThemeClassic));
                ApplyMainTheme();
                StartHeaderBreathing();
                RefreshPetCompanion();
            }
            catch (Exception) { /* usa defaults */ }
        }


        /// <summary>
        /// Flips between the two themes, saves the choice, and applies it both to this window and
        /// to any receipt popup that is open.
        /// </summary>
        private void ThemeToggle_Click(object sender, RoutedEventArgs e)
        {
            receiptTheme = IsNeonTheme() ? ReceiptThemeClassic : ReceiptThemeNeon;
            db?.SaveSetting("receiptTheme", receiptTheme);
            ApplyMainTheme();
            paymentPopupWindow?.ApplyTheme(receiptTheme);
        }

        /// <summary>
        /// Compares case-insensitively, so "NEON" becomes "neon". Null, empty or any other text
        /// becomes "classic".
        /// </summary>
        private string NormalizeReceiptTheme(string theme)
        {
            return string.Equals(theme, ReceiptThemeNeon, StringComparison.OrdinalIgnoreCase)
                ? ReceiptThemeNeon
                : ReceiptThemeClassic;
        }

        private bool IsNeonTheme()
        {
            return string.Equals(receiptTheme, ReceiptThemeNeon, StringComparison.OrdinalIgnoreCase);
        }

        private void ApplyMainTheme()
        {
            if (IsNeonTheme())
            {
                ApplyNeonMainTheme();
            }
            else
            {
                ApplyClassicMainTheme();
            }
        }

        /// <summary>
        /// Animations are stopped first because an animated property ignores local values. The zero
        /// opacities set below would not take effect while the neon glow animations were still
        /// running.
        /// </summary>
        private void ApplyClassicMainTheme()
        {
            StopMainThemeAnimations();
            RootBorder.BorderThickness = new Thickness(0);
            RootBorder.BorderBrush = Brushes.Transparent;
            // Classic is the only theme that uses the configurable background and text colours.
            // The neon theme always uses its own fixed brushes.
            RootBorder.Background = GetClassicCardBackground();
            NeonTopGlow.Visibility = Visibility.Collapsed;
            NeonPurpleGlow.Visibility = Visibility.Collapsed;
            NeonSweep.Visibility = Visibility.Collapsed;
            NeonTopGlow.Opacity = 0;
            NeonPurpleGlow.Opacity = 0;
            NeonSweep.Opacity = 0;
            DisplayPanel.Background = BrushFromHex("#00EA64");
            DisplayPanel.BorderBrush = BrushFromHex("#059669");
            PaymentFlash.Background = BrushFromHex("#DCFCE7");
            lblDisplay.Foreground = GetConfiguredDisplayTextBrush();
            HeaderDot.Fill = BrushFromHex("#22D3EE");
            HeaderTitle.Foreground = BrushFromHex("#FFFFFF");
            txtMemberAccount.Foreground = BrushFromHex("#CBD5E1");
            btnThemeToggle.Content = "🌙";
            btnThemeToggle.Foreground = BrushFromHex("#475569");
            btnThemeToggle.Background = BrushFromHex("#CBD5E1");
            btnThemeToggle.BorderBrush = BrushFromHex("#CBD5E1");
        }

        /// <summary>
        /// The glow opacities set here are starting values only. StartMainThemeAnimations, called
        /// last, replaces them with animated values.
        /// </summary>
        private void ApplyNeonMainTheme()
        {
            RootBorder.BorderThickness = new Thickness(1);
            RootBorder.BorderBrush = BrushFromHex("#3A285A");
            RootBorder.Background = GetNeonCardBackground();
            NeonTopGlow.Visibility = Visibility.Visible;
            NeonPurpleGlow.Visibility = Visibility.Visible;
            NeonSweep.Visibility = Visibility.Visible;
            NeonTopGlow.Opacity = 0.42;
            NeonPurpleGlow.Opacity = 0.46;
            DisplayPanel.Background = BrushFromHex("#07131F");
            DisplayPanel.BorderBrush = BrushFromHex("#214D45");
            PaymentFlash.Background = BrushFromHex("#020504");
            lblDisplay.Foreground = BrushFromHex("#B9FF42");
            HeaderDot.Fill = BrushFromHex("#E78CFF");
            HeaderTitle.Foreground = BrushFromHex("#F0DCFF");
            txtMemberAccount.Foreground = BrushFromHex("#B967FF");
            btnThemeToggle.Content = "☀";
            btnThemeToggle.Foreground = BrushFromHex("#B9FF42");
            btnThemeToggle.Background = BrushFromHex("#031D28");
            btnThemeToggle.BorderBrush = BrushFromHex("#2EA9A5");
            StartMainThemeAnimations();
        }

        /// <summary>
        /// A stored bg_color equal to the default, ignoring case, gives the three-stop gradient,
        /// and any other value gives a solid brush. For example, "#123456" becomes a solid fill.
        /// Text the converter cannot parse makes it throw.
        /// </summary>
        private Brush GetClassicCardBackground()
        {
            string savedBgColor = db?.GetSetting("bg_color", "#010B1E") ?? "#010B1E";
            if (!string.Equals(savedBgColor, "#010B1E", StringComparison.OrdinalIgnoreCase))
            {
                return BrushFromHex(savedBgColor);
            }

            return new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 1),
                GradientStops =
                {
                    new GradientStop(ColorFromHex("#010B1E"), 0.0),
                    new GradientStop(ColorFromHex("#08245A"), 0.58),
                    new GradientStop(ColorFromHex("#02091C"), 1.0)
                }
            };
        }

        private Brush GetNeonCardBackground()
        {
            return new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 1),
                GradientStops =
                {
                    new GradientStop(ColorFromHex("#061316"), 0.0),
                    new GradientStop(ColorFromHex("#083434"), 0.42),
                    new GradientStop(ColorFromHex("#333B13"), 0.72),
                    new GradientStop(ColorFromHex("#4B1658"), 1.0)
                }
            };
        }

        private Brush GetConfiguredDisplayTextBrush()
        {
            return BrushFromHex(db?.GetSetting("text_color", "#FFFFFF") ?? "#FFFFFF");
        }

        /// <summary>
        /// Builds a new BrushConverter on each call. It accepts "#RRGGBB", "#AARRGGBB" and named
        /// colours, and it throws on text it cannot parse.
        /// </summary>
        private Brush BrushFromHex(string hex)
        {
            return (Brush)new BrushConverter().ConvertFromString(hex);
        }

        private Color ColorFromHex(string hex)
        {
            return (Color)ColorConverter.ConvertFromString(hex);
        }

        /// <summary>
        /// Starts four endless animations once: two pulsing glow opacities, a horizontal sweep, and
        /// the sweep's fade. The desired frame rates are capped at 18 or 24 per second.
        /// </summary>
        private void StartMainThemeAnimations()
        {
            if (mainThemeAnimationsStarted) return;
            mainThemeAnimationsStarted = true;

            var topGlowAnimation = new System.Windows.Media.Animation.DoubleAnimation(0.32, 0.58, TimeSpan.FromSeconds(2.2))
            {
                AutoReverse = true,
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
                EasingFunction = new System.Windows.Media.Animation.SineEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut }
            };
            var purpleGlowAnimation = new System.Windows.Media.Animation.DoubleAnimation(0.34, 0.54, TimeSpan.FromSeconds(2.8))
            {
                AutoReverse = true,
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
                EasingFunction = new System.Windows.Media.Animation.SineEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut }
            };
            // The sweep runs from -120 to whichever is larger, 440 or Width + 170. For example, a
            // 480-wide window sweeps to 650. Width is read only when the animation starts.
            var sweepAnimation = new System.Windows.Media.Animation.DoubleAnimation(-120, Math.Max(440, Width + 170), TimeSpan.FromSeconds(3.4))
            {
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
                EasingFunction = new System.Windows.Media.Animation.SineEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut }
            };
            // The opacity key frames go 0, then 0.38 at 1.55 s, then 0 at 3.2 s. This 3.2 s cycle
            // repeats on a different period from the 3.4 s sweep, so the fade and the position
            // drift relative to each other.
            var sweepOpacityAnimation = new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames
            {
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
            };
            sweepOpacityAnimation.KeyFrames.Add(new System.Windows.Media.Animation.DiscreteDoubleKeyFrame(
                0,
                System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.Zero)));
            sweepOpacityAnimation.KeyFrames.Add(new System.Windows.Media.Animation.EasingDoubleKeyFrame(
                0.38,
                System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1.55))));
            sweepOpacityAnimation.KeyFrames.Add(new System.Windows.Media.Animation.EasingDoubleKeyFrame(
                0,
                System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromSeconds(3.2))));

            SetTimelineFrameRate(topGlowAnimation, 18);
            SetTimelineFrameRate(purpleGlowAnimation, 18);
            SetTimelineFrameRate(sweepAnimation, 24);
            SetTimelineFrameRate(sweepOpacityAnimation, 18);

            NeonTopGlow.BeginAnimation(UIElement.OpacityProperty, topGlowAnimation);
            NeonPurpleGlow.BeginAnimation(UIElement.OpacityProperty, purpleGlowAnimation);
            NeonSweepMove.BeginAnimation(TranslateTransform.XProperty, sweepAnimation);
            NeonSweep.BeginAnimation(UIElement.OpacityProperty, sweepOpacityAnimation);
        }

        /// <summary>
        /// Pulses the header dot's opacity between 0.52 and 1.0 and its scale between 0.92 and 1.12
        /// every 1.65 s, at 60 frames per second. The flag keeps repeat calls from stacking
        /// animations.
        /// </summary>
        private void StartHeaderBreathing()
        {
            if (headerBreathingStarted) return;
            headerBreathingStarted = true;

            var opacityAnimation = new System.Windows.Media.Animation.DoubleAnimation(0.52, 1.0, TimeSpan.FromSeconds(1.65))
            {
                AutoReverse = true,
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
                EasingFunction = new System.Windows.Media.Animation.SineEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut }
            };
            var scaleXAnimation = new System.Windows.Media.Animation.DoubleAnimation(0.92, 1.12, TimeSpan.FromSeconds(1.65))
            {
                AutoReverse = true,
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
                EasingFunction = new System.Windows.Media.Animation.SineEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut }
            };
            // The Y axis uses a clone of the X animation, so both axes scale by the same value in
            // step.
            var scaleYAnimation = scaleXAnimation.Clone();

            SetTimelineFrameRate(opacityAnimation, 60);
            SetTimelineFrameRate(scaleXAnimation, 60);
            SetTimelineFrameRate(scaleYAnimation, 60);

            HeaderDot.BeginAnimation(UIElement.OpacityProperty, opacityAnimation);
            HeaderDotScale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleXAnimation);
            HeaderDotScale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleYAnimation);
        }

        /// <summary>
        /// Passing null to BeginAnimation removes each animation. The values are then set back to 1
        /// so the dot rests at full size and opacity, for example during a drag.
        /// </summary>
        private void StopHeaderBreathing()
        {
            headerBreathingStarted = false;
            HeaderDot.BeginAnimation(UIElement.OpacityProperty, null);
            HeaderDotScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            HeaderDotScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            HeaderDot.Opacity = 1;
            HeaderDotScale.ScaleX = 1;
            HeaderDotScale.ScaleY = 1;
        }

        /// <summary>
        /// Removes the four neon animations and clears the flag so the next
        /// StartMainThemeAnimations call runs again. The resting opacities are left for the caller
        /// to set.
        /// </summary>
        private void StopMainThemeAnimations()
        {
            mainThemeAnimationsStarted = false;
            NeonTopGlow.BeginAnimation(UIElement.OpacityProperty, null);
            NeonPurpleGlow.BeginAnimation(UIElement.OpacityProperty, null);
            NeonSweepMove.BeginAnimation(TranslateTransform.XProperty, null);
            NeonSweep.BeginAnimation(UIElement.OpacityProperty, null);
        }

        /// <summary>
        /// Sets WPF's attached DesiredFrameRate on the timeline, which limits how often that
        /// animation is re-rendered.
        /// </summary>
        private void SetTimelineFrameRate(System.Windows.Media.Animation.Timeline animation, int frameRate)
        {
            System.Windows.Media.Animation.Timeline.SetDesiredFrameRate(animation, frameRate);
        }

        // ============================ DISPLAY ============================

        public void UpdateDisplay()
        {
            // Returns silently before startup and after disposal. Any later exception leaves the
            // previous label text unchanged.
            if (db == null || db.IsDisposed) return;
            try
            {
                // Each row is an object array. Index 1 holds the date text, index 2 the amount as
                // a boxed double, and index 4 and index 6 are read by ProviderId.
                var payments = db.GetTodayPayments();
                if (payments.Count == 0)
                {
                    lblDisplay.Text = "La Tienda Ejemplo te da la bienvenida a Example Store!";
                    return;
                }
                
                // Mostrar máximo 2 pagos
                var displayPayments = payments.Take(2).ToList();
                var displayLines = new List<string>();
                
                foreach (var p in displayPayments)
                {
                    // The "hh:mm" format is a 12-hour clock with no AM/PM marker, so 15:05 is
                    // shown as "03:05".
                    string timeStr = DateTime.Parse((string)p[1]).ToString("hh:mm");
                    // The cast throws unless the cell holds a boxed double. The catch below then
                    // keeps the old text.
                    double monto = (double)p[2];
                    string providerStr = ProviderDisplay(ProviderId(p));
                    displayLines.Add($"{timeStr} 💲 {CommaAmount(monto)} -- {providerStr}");
                }
                
                // Si hay más de 2 pagos, mostrar el resumen del día
                if (payments.Count > 2)
                {
                    double totalDia = db.GetTodayTotal();
                    displayLines.Add(string.Format("de los cuales solo se muestran los limitados en el recepto. La ganancia de... {0} pagos ... | Total WebSite | Total del dia = ${1}", payments.Count, CommaAmount(totalDia)));
                }
                
                lblDisplay.Text = string.Join("\n", displayLines);
            }
            catch (Exception) { /* no-op */ }
        }

        /// <summary>
        /// Maps provider keys to display labels case-insensitively. Null or empty gives the default
        /// label, and an unknown key is returned unchanged with its original casing. For example,
        /// "TotalCoin" becomes "Total WebSite".
        /// </summary>
        private string ProviderDisplay(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "Mercado Pago";
            string low = raw.ToLowerInvariant();
            switch(low)
            {
                case "bitvnchange": case "(bn,suf)": return "ByteLink";
                case "pvs-pvs": return "P - VS";
                case "en3-en3": case "enternity": return "Enternity";
                case "bn,suf": return "Bn-Suf";
                case "binance": return "Binance";
                case "fiat via binance": return "Fiat Via Binance";
                case "comissions": return "Comissions";
                case "totalcoin": return "Total WebSite";
                default: return raw;
            }
        }

        /// <summary>
        /// Rows with fewer than 5 cells give an empty id, which ProviderDisplay turns into the
        /// default label. Only the "bn,suf" provider is refined further, using the concept text in
        /// cell 6.
        /// </summary>
        private string ProviderId(object[] row)
        {
            if (row == null || row.Length < 5)
            {
                return string.Empty;
            }

            string provider = row[4]?.ToString() ?? string.Empty;
            if (!provider.Equals("bn,suf", StringComparison.OrdinalIgnoreCase))
            {
                return provider;
            }

            // A row of 6 or fewer cells has no concept, so NormalizeBinanceConcept returns
            // "bn,suf" and the label becomes "Bn-Suf".
            string concept = row.Length > 6 ? row[6]?.ToString() ?? string.Empty : string.Empty;
            return NormalizeBinanceConcept(concept, provider);
        }

        /// <summary>
        /// Checks the keyword groups in order, and the first matching group wins. A concept
        /// containing both "cashback" and "merchant" therefore resolves to "binance". The returned
        /// keys are the lowercase ones ProviderDisplay knows how to label.
        /// </summary>
        private string NormalizeBinanceConcept(string concept, string fallbackProvider)
        {
            if (string.IsNullOrWhiteSpace(concept))
            {
                return fallbackProvider;
            }

            string text = concept.ToLowerInvariant();
            if (ConceptContains(text, "binancepay", "spot trading", "sign up bonus", "cashback", "binance__exchange_re_listi"))
            {
                return "binance";
            }

            // Several needles here end in a space. A concept whose text ends exactly at "fiat
            // on-ramp" does not match this group.
            if (ConceptContains(text, "fiat deposits", "fiat on-ramp ", "fiat onramp ", "fiat ... trading,", "endirectamente desde tu cuenta", "cuenta bancaria"))
            {
                return "fiat via binance";
            }

            if (ConceptContains(text, "pago de comisiones, trading commission", "merchant", "referral dividend", "swap fees"))
            {
                return "comissions";
            }

            return fallbackProvider;
        }

        /// <summary>
        /// Does a case-insensitive substring test against each needle and returns true on the first
        /// hit. Blank text never matches.
        /// </summary>
        private bool ConceptContains(string text, params string[] needles)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            return needles.Any(needle => text.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Must run on the UI thread because it writes to controls. pay needs "total" as a boxed
        /// double and "metodo" as a string. Otherwise the cast throws and every later step is
        /// skipped. The order is: label, popup, flash, pet experience, pet celebration, sound.
        /// </summary>
        public async void OnNewPayment(Dictionary<string, object> pay)
        {
            if (db == null || db.IsDisposed || isExiting) return;
            try
            {
                double amt = (double)pay["total"];
                string provStr = ProviderDisplay((string)pay["metodo"]);

                lblDisplay.Text = $"💰 {CommaAmount(amt)} -- {provStr}";

                ShowPaymentPopup(pay, amt, provStr);
                StartFlash();
                // The level returned here is the one passed to each pet's Celebrate, along with
                // whether this payment raised it.
                bool leveledUp = TryAwardPetExperience(amt, out int petLevel, out _);
                ForEachPetWindow(pet => pet.Celebrate(amt, leveledUp, petLevel));
                PlayPaymentAlert(amt, provStr);

                // La notificación "nueva" encadena con UpdateDisplay + stats para
                // que todo se vea fluido: primero el pop-up, después los números.
                await Task.Delay(1500);
                // After the delay, the single-payment line is replaced by the normal list.
                // UpdateDisplay checks on its own whether db has been disposed in the meantime.
                UpdateDisplay();
                statsWindow?.RefreshStats();
            }
            catch (Exception) { /* no-op */ }
        }

        /// <summary>
        /// Success puts the prompt flag back to 0 so a later authentication failure can prompt
        /// again. Failure stores four status settings and rethrows to the prompt window. The flag
        /// then stays at 1, so later calls to ShowTotalcoinAuthenticationRequired return at once.
        /// </summary>
        private async Task ReauthorizeTotalcoinAsync()
        {
            try
            {
                await poller.ReauthorizeTotalcoinAsync(CancellationToken.None);
                Interlocked.Exchange(ref totalcoinAuthPromptShown, 0);
            }
            catch
            {
                db.SaveSettings(new Dictionary<string, string> { { "totalcoin_enabled", "true" }, { "totalcoinActive", "0" }, { "totalcoin_status", "Authentication Required" }, { "totalcoinLastError", "Authentication Required" } });
                throw;
            }
        }

        /// <summary>
        /// Shows the message in the label and in a modal warning owned by this window. The caller
        /// is blocked until the user dismisses it.
        /// </summary>
        public void ShowPvsSessionWarning(string message)
        {
            if (db == null || db.IsDisposed || isExiting || string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            try
            {
                lblDisplay.Text = message;
                MessageBox.Show(
                    this,
                    message,
                    "ExampleNotify",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            catch (Exception)
            {
                // No interrumpir el polling si falta el UI owner o se cerró la ventana.
            }
        }

        /// <summary>
        /// Safe to call from any thread. Interlocked.Exchange lets only the first caller through,
        /// and BeginInvoke moves window creation onto the UI thread.
        /// </summary>
        public void ShowTotalcoinAuthenticationRequired()
        {
            if (isExiting || Interlocked.Exchange(ref totalcoinAuthPromptShown, 1) != 0)
            {
                return;
            }

            Dispatcher.BeginInvoke(new Action(() =>
            {
                // isExiting is checked again because shutdown may begin between the queueing and
                // the running of this callback.
                if (isExiting || totalcoinAuthPrompt != null)
                {
                    return;
                }

                totalcoinAuthPrompt = new GoogleReauthorizationWindow(() => ReauthorizeTotalcoinAsync())
                {
                    Owner = this
                };
                // Clearing the field on close lets a future prompt be created, as long as the
                // Interlocked flag has also been reset.
                totalcoinAuthPrompt.Closed += (s, e) => totalcoinAuthPrompt = null;
                totalcoinAuthPrompt.Show();
                totalcoinAuthPrompt.Activate();
            }));

        }

        /// <summary>
        /// Experience equals the amount divided by 1000, floored and clamped to the range 1 to 20.
        /// For example, 350 gives 1, 7,800 gives 7, and 50,000 gives 20.
        /// </summary>
        private bool TryAwardPetExperience(double amount, out int newLevel, out double progress)
        {
            int experience = (int)Math.Max(1, Math.Min(20, Math.Floor(amount / 1000)));
            return TryAwardPetExperience(experience, 0, amount, out newLevel, out progress);
        }

        /// <summary>
        /// Adds the non-negative gains to the stored totals, recomputes the level from total
        /// experience, saves all four settings in the invariant culture, and pushes the progress to
        /// every pet. Without a db it returns false with level 1 and progress 0.
        /// </summary>
        private bool TryAwardPetExperience(double experienceGain, int onlineMinutesGain, double amountGain, out int newLevel, out double progress)
        {
            newLevel = 1;
            progress = 0;
            if (db == null || db.IsDisposed) return false;
            int oldLevel = GetPetLevel();
            double totalExperience = GetPetExperience() + Math.Max(0, experienceGain);
            int totalOnlineMinutes = GetPetOnlineMinutes() + Math.Max(0, onlineMinutesGain);
            double totalAmount = GetPetTotalAmount() + Math.Max(0, amountGain);
            // The new level comes from experience alone. The stored petLevel is used only as
            // oldLevel, to decide whether this call counts as a level-up.
            newLevel = GetPetLevelFromExperience(totalExperience);
            progress = GetPetLevelProgress(totalExperience, newLevel);
            db.SaveSetting("petExperience", totalExperience.ToString("F1", CultureInfo.InvariantCulture));
            db.SaveSetting("petOnlineMinutes", totalOnlineMinutes.ToString(CultureInfo.InvariantCulture));
            db.SaveSetting("petTotalAmount", totalAmount.ToString("f6", CultureInfo.InvariantCulture));
            db.SaveSetting("petLevel", newLevel.ToString(CultureInfo.InvariantCulture));

            var finalLevel = newLevel;
            var finalProgress = progress;
            ForEachPetWindow(pet => pet.ApplyProgress(finalLevel, finalProgress, totalAmount, totalOnlineMinutes));

            return newLevel > oldLevel;
        }

        /// <summary>
        /// Recomputes the level and progress from stored experience without adding anything, then
        /// pushes them to the pets. It is used after pet windows are created.
        /// </summary>
        private void RefreshPetExperienceProgress()
        {
            if (db == null || db.IsDisposed) return;
            double totalExperience = GetPetExperience();
            int level = GetPetLevelFromExperience(totalExperience);
            double progress = GetPetLevelProgress(totalExperience, level);
            ForEachPetWindow(pet => pet.ApplyProgress(level, progress, GetPetTotalAmount(), GetPetOnlineMinutes()));
        }

        /// <summary>
        /// Subtracts each level's requirement until the remainder falls short, capped at level 99.
        /// For example, 300 experience minus 120 leaves 180, which is below 235, giving level 2.
        /// 355 minus 120 leaves 235, which is not below 235, so it continues to level 3.
        /// </summary>
        private int GetPetLevelFromExperience(double experience)
        {
            var level = 1;
            var remaining = Math.Max(0, experience);
            while (level < 99)
            {
                var required = GetExperienceForLevel(level);
                if (remaining < required) break;
                remaining -= required;
                level++;
            }
            return level;
        }

        /// <summary>
        /// levelStart is the sum of the requirements below this level. Progress is the share of the
        /// current level's requirement already earned, clamped to 0 to 1. For example, 300
        /// experience at level 2 gives (300 - 120) / 235, about 0.77.
        /// </summary>
        private double GetPetLevelProgress(double experience, int level)
        {
            double levelStart = 0;
            for (var item = 1; item < level; item++) levelStart += GetExperienceForLevel(item);
            var required = GetExperienceForLevel(level);
            if (required <= 0) return 0;
            return Math.Max(0, Math.Min(1, (experience - levelStart) / required));
        }

        /// <summary>
        /// Requirement is 120 + 80·s + 35·s², where s is level - 1. Level 1 needs 120, level 2
        /// needs 235, level 3 needs 420, and level 10 needs 3,675.
        /// </summary>
        private double GetExperienceForLevel(int level)
        {
            var step = Math.Max(0, level - 1);
            return 120d + (step * 80d) + (step * step * 35d);
        }

        /// <summary>
        /// The stored level is parsed with the current culture. Unparseable text gives 1, and
        /// values below 1 are raised to 1.
        /// </summary>
        private int GetPetLevel()
        {
            if (int.TryParse(db?.GetSetting("petLevel", "1"), out int level))
            {
                return Math.Max(1, level);
            }
            return 1;
        }

        /// <summary>
        /// Experience and total amount are parsed with the invariant culture to match how they are
        /// saved. Unparseable text gives 0, and negative values are raised to 0.
        /// </summary>
        private double GetPetExperience()
        {
            if (double.TryParse(db?.GetSetting("petExperience", "0"), NumberStyles.Any, CultureInfo.InvariantCulture, out double experience))
            {
                return Math.Max(0, experience);
            }
            return 0d;
        }

        private int GetPetOnlineMinutes()
        {
            if (int.TryParse(db?.GetSetting("petOnlineMinutes", "0"), out int minutes))
            {
                return Math.Max(0, minutes);
            }
            return 0;
        }

        private double GetPetTotalAmount()
        {
            if (double.TryParse(db?.GetSetting("petTotalAmount", "0"), NumberStyles.Any, CultureInfo.InvariantCulture, out double amount))
            {
                return Math.Max(0, amount);
            }
            return 0d;
        }

        /// <summary>
        /// Closes any earlier popup first, so one receipt is shown at a time. A missing "emisor"
        /// key becomes "w", and a missing "fecha" key becomes today's date as yyyy-MM-dd.
        /// </summary>
        private void ShowPaymentPopup(Dictionary<string, object> pay, double amount, string paymentMethod)
        {
            try
            {
                paymentPopupWindow?.Close();
            }
            catch { /* no-op */ }

            string company = pay.ContainsKey("emisor") ? pay["emisor"]?.ToString() : "w";
            string dateValue = pay.ContainsKey("fecha") ? pay["fecha"]?.ToString() : DateTime.Now.ToString("yyyy-MM-dd");
            double popupSeconds = GetConfiguredPopupSeconds();
            paymentPopupWindow = new PaymentPopupWindow(amount, company, paymentMethod, dateValue, popupSeconds, receiptTheme);
            paymentPopupWindow.Owner = this;
            paymentPopupWindow.Closed += PaymentPopupWindow_Closed;
            paymentPopupWindow.Show();
        }

        /// <summary>
        /// Compares with sender so that a Closed event from a replaced popup cannot clear the field
        /// after it already points at a newer popup.
        /// </summary>
        private void PaymentPopupWindow_Closed(object sender, EventArgs e)
        {
            if (paymentPopupWindow == sender)
            {
                paymentPopupWindow = null;
            }
        }

        /// <summary>
        /// Also subscribed to the settings window's OpacityPreviewChanged event, so the slider
        /// preview changes the window live.
        /// </summary>
        private void ApplyOpacity(double value)
        {
            this.Opacity = value;
        }


        // ============================ AVATAR ============================

        private void ShowOrHideCompanion()
        {
            try
            {
                if (!ShouldShowCompanion())
                {
                    return;
                }

                string selectedPet = GetSelectedPetId();
                // The "quantity" selection rebuilds one window per available gif through
                // EnsureBabyPetWindows, skipping the reuse logic below.
                if (selectedPet.Equals("quantity", StringComparison.OrdinalIgnoreCase))
                {
                    EnsureBabyPetWindows(true);
                    RefreshPetExperienceProgress();
                    return;
                }

                // On this path the selection is never "quantity", so requiredCount is 1. Extra
                // windows are trimmed from the end of the list.
                int requiredCount = GetPetUnitsForSelection(selectedPet);
                CleanupPetWindows();
                while (petWindows.Count > requiredCount)
                {
                    var extraPet = petWindows[petWindows.Count - 1];
                    petWindows.RemoveAt(petWindows.Count - 1);
                    extraPet.Close();
                }

                // When the count already matches, the existing windows switch character in place
                // instead of being recreated.
                if (petWindows.Count == requiredCount && petWindows.Count > 0)
                {
                    foreach (var pet in petWindows) pet.ApplyCharacter(selectedPet);
                    petWindow = petWindows[0];

                    return;
                }

                while (petWindows.Count < requiredCount)
                {
                    int index = petWindows.Count;
                    var pet = new PetWindow(this, selectedPet, index);
                    pet.Closed += PetWindow_Closed;
                    petWindows.Add(pet);
                    if (petWindow == null) petWindow = pet;
                    pet.Show();
                }
                RefreshPetExperienceProgress();
            }
            catch (Exception) { /* no-op */ }
        }

        /// <summary>
        /// Called from LoadPosition at startup and after every settings save. Pets are shown and
        /// repositioned when enabled, and closed otherwise.
        /// </summary>
        private void RefreshPetCompanion()
        {
            if (db == null || db.IsDisposed) return;
            if (ShouldShowCompanion())
            {
                ShowOrHideCompanion();
                ForEachPetWindow(ApplyPetAfterHostMoved);
            }
            else
            {
                ClosePetWindows();
            }
        }

        private void ApplyPetAfterHostMoved(PetWindow pet)
        {
            pet.ApplyCharacter(GetSelectedPetId());
            pet.HostMoved();
        }

        /// <summary>
        /// Requires pet_enabled to be "true", ignoring case, and a character other than "none" or
        /// "**empty**". The defaults are "true" and "Quantity".
        /// </summary>
        private bool ShouldShowCompanion()
        {
            if (db == null || db.IsDisposed) return false;
            bool shouldShow = db.GetSetting("pet_enabled", "true").Equals("true", StringComparison.OrdinalIgnoreCase);
            string pet = db.GetSetting("pet_character", "Quantity");
            return shouldShow && !pet.Equals("none", StringComparison.OrdinalIgnoreCase) && !pet.Equals("none", StringComparison.OrdinalIgnoreCase) && !pet.Equals("**empty**", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns one of four canonical spellings, matched case-insensitively. For example,
        /// "balance timer" becomes "Balance Timer". Anything unrecognised becomes "Quantity".
        /// </summary>
        private string GetSelectedPetId()
        {
            string pet = db?.GetSetting("pet_character", "Quantity") ?? "Quantity";
            if (pet.Equals("none", StringComparison.OrdinalIgnoreCase) || pet.Equals("none", StringComparison.OrdinalIgnoreCase) || pet.Equals("**empty**", StringComparison.OrdinalIgnoreCase))
            {
                return "Quantity";
            }
            if (pet.Equals("Quantity", StringComparison.OrdinalIgnoreCase))
            {
                return "Quantity";
            }
            if (pet.Equals("Purse, Wallet, Coin", StringComparison.OrdinalIgnoreCase))
            {
                return "Purse, Wallet, Coin";
            }
            if (pet.Equals("Balance Timer", StringComparison.OrdinalIgnoreCase))
            {
                return "Balance Timer";
            }
            if (pet.Equals("Sparkling Currency", StringComparison.OrdinalIgnoreCase))
            {
                return "Sparkling Currency";
            }
            return "Quantity";
        }

        /// <summary>
        /// The "quantity" selection allows up to 12 windows, and every other character uses 1.
        /// </summary>
        private int GetPetUnitsForSelection(string selectedPet)
        {
            return selectedPet.Equals("quantity", StringComparison.OrdinalIgnoreCase) ? 12 : 1;
        }

        /// <summary>
        /// Runs every second from the activity timer and scans the gif folders each time. It
        /// returns early when the window count already equals min(12, gif count). Otherwise
        /// EnsureBabyPetWindows applies its own one-minute throttle.
        /// </summary>
        private void RefreshQuantityPets()
        {
            if (!ShouldShowCompanion() || !GetSelectedPetId().Equals("quantity", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            List<string> pets = availableBabyPets();
            int targetCount = Math.Min(GetPetUnitsForSelection("quantity"), pets.Count);
            if (targetCount > 0 && petWindows.Count == targetCount)
            {
                return;
            }

            EnsureBabyPetWindows(false);
        }

        /// <summary>
        /// Without forceRefresh, a rebuild happens at most once a minute while any pet window
        /// exists. If no gif is found, the existing windows are left as they are.
        /// </summary>
        private void EnsureBabyPetWindows(bool forceRefresh)
        {
            if (!forceRefresh && DateTime.Now < lastQuantityBabyRefreshAt.AddMinutes(1) && petWindows.Count > 0)
            {
                return;
            }

            List<string> pets = availableBabyPets();
            if (pets.Count == 0) return;

            int targetCount = Math.Min(GetPetUnitsForSelection("quantity"), pets.Count);
            // Takes the first 12 gifs in path order. Each one gets its own window, and its index
            // sets the window's slot.
            List<string> neededPets = pets.Take(targetCount).ToList();

            // Closing first empties the list and clears petWindow, so the first new window becomes
            // the primary pet.
            ClosePetWindows();
            lastQuantityBabyRefreshAt = DateTime.Now;
            for (int index = 0; index < neededPets.Count; index++)
            {
                var pet = new PetWindow(this, "quantity", index, neededPets[index]);
                pet.Closed += QuantityPetWindow_Closed;
                petWindows.Add(pet);
                if (petWindow == null) petWindow = pet;
                pet.Show();
            }
        }

        /// <summary>
        /// Returns the full paths of .gif files from the first candidate folder that contains at
        /// least one, sorted case-insensitively and ignoring subfolders. A missing folder is
        /// skipped, and an IO error gives an empty list.
        /// </summary>
        private List<string> availableBabyPets()
        {
            try
            {
                foreach (string directory in PetFolderCandidates())
                {
                    if (!Directory.Exists(directory)) continue;
                    var files = Directory.EnumerateFiles(directory, "*.gif", SearchOption.TopDirectoryOnly)
                        .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                        .ToList();
                    if (files.Count > 0) return files;
                }
                return new List<string>();
            }
            catch (Exception)
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// The candidates are yielded lazily, so later paths are only checked when earlier ones
        /// have no gifs. The last entry is relative, so it is resolved against the process working
        /// directory.
        /// </summary>
        private IEnumerable<string> PetFolderCandidates()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            yield return Path.Combine(baseDir, "avatars", "Quantity");
            yield return Path.GetFullPath(Path.Combine(baseDir, "../../avatars"));
            yield return "virchantoneon";
        }

        /// <summary>
        /// Removes the closed window and, if it was the primary pet, promotes the first window that
        /// is still loaded, or null if none is.
        /// </summary>
        private void PetWindow_Closed(object sender, EventArgs e)
        {
            var pet = sender as PetWindow;
            if (pet != null) petWindows.Remove(pet);
            if (petWindow == pet) petWindow = petWindows.FirstOrDefault(item => item != null && item.IsLoaded);
        }

        private void QuantityPetWindow_Closed(object sender, EventArgs e)
        {
            var pet = sender as PetWindow;
            if (pet != null) petWindows.Remove(pet);
            if (petWindow == pet) petWindow = petWindows.FirstOrDefault(item => item != null && item.IsLoaded);
        }

        /// <summary>
        /// Drops null entries and windows that are no longer loaded, then resets petWindow to the
        /// first remaining entry whichever window it pointed to before.
        /// </summary>
        private void CleanupPetWindows()
        {
            petWindows.RemoveAll(pet => pet == null || !pet.IsLoaded);
            petWindow = petWindows.FirstOrDefault();
        }

        private bool AnyPetVisible()
        {
            CleanupPetWindows();
            return petWindows.Any(pet => pet != null && pet.IsLoaded && pet.IsVisible);
        }

        /// <summary>
        /// Iterates over a copy because an action such as Close fires the Closed handlers, which
        /// remove entries from petWindows.
        /// </summary>
        private void ForEachPetWindow(Action<PetWindow> action)
        {
            CleanupPetWindows();
            foreach (var pet in petWindows.ToArray()) action(pet);
        }

        private void PoseTwoPetsForYou()
        {
            CleanupPetWindows();
            if (petWindows.Count < 2) return;

            string[] lines =
            {
                "thank you `discovery online!!",
                "walkum uktudaniza tezaonline tapakae ilikm sH\u0CAE\u06CC\u06CC\u06CC\u06CC\u06A4",
                "icha,ta nina na bewusika egzaktys natesiaty:i wazyal 8\u1101\u06EE?\u1200\u1200\u0CBCnadasiN strani{S i }najeszq, licila\u06B1!!\u9700!!",
                "a vezeta \u06CCwatest\u0101\u0101vuda l\u06CB\u06CC\u00FF sH\u0CAE\u06CC\u06CC\u06CC\u06CCxrealizaui slu\u06D6\u00FFfucha mu\u06D6iitagia .Aesta \u00B1aaalistad-ra persa\u00F9a s\u00FF\u06CC",
                "a vezeta \u06CCwatest\u0101\u0101vuda l\u06CB\u06CC\u00FF sH\u0CAE\u06CC\u06CC\u06CC\u06CCxrealizaui slu\u06D6\u00FFfucha mu\u06D6iitagia .Aesta \u00B1aaalistad-ra persa\u00F9a s\u00FF\u06CC",
                "walkum uktudaniza tezaonline tapakae ilikm sH\u0CAE\u06CC\u06CC\u06CC\u06CC\u06A4"
            };
            for (int index = 0; index < petWindows.Count; index++)
            {
                petWindows[index].TalkToCompanion(lines[(index + DateTime.Now.Second) % lines.Length]);
            }
        }

        /// <summary>
        /// The copy survives the removals made by the Closed handlers. Clear then drops anything
        /// those handlers did not remove.
        /// </summary>
        private void ClosePetWindows()
        {
            foreach (var pet in petWindows.ToArray()) pet.Close();
            petWindows.Clear();
            petWindow = null;
        }

        /// <summary>
        /// The popup duration is clamped to 1 to 30 seconds. For example, "12.5" stays 12.5 and
        /// "0.2" becomes 1. Unparseable text gives 4.2.
        /// </summary>
        private double GetConfiguredPopupSeconds()
        {
            if (double.TryParse(db?.GetSetting("popup_seconds", "4000"), NumberStyles.Any, CultureInfo.InvariantCulture, out double value))
            {
                return Math.Max(1, Math.Min(30, value));
            }
            return 4.2;
        }

        /// <summary>
        /// The guard skips moves that happen before db exists or after exit begins. The position is
        /// always recorded, but moving the pets and saving are left to EndMainWindowDrag while a
        /// drag is in progress.
        /// </summary>
        protected override void OnLocationChanged(EventArgs e)
        {
            base.OnLocationChanged(e);
            if (db == null || db.IsDisposed || isExiting) return;
            _lastPosition = new Point(Left, Top);
            if (isDraggingMainWindow) return;
            ForEachPetWindow(pet => pet.HostMoved());
            QueuePositionSave();
        }

        /// <summary>
        /// Each move restarts the one-shot 800 ms timer, so the position is saved only after the
        /// window has stayed still for 800 ms.
        /// </summary>
        private void QueuePositionSave()
        {
            if (db == null || db.IsDisposed || isExiting) return;
            if (_positionSaveTimer == null)
            {
                _positionSaveTimer = new System.Timers.Timer(800);
                _positionSaveTimer.Elapsed += PositionSaveTimer_Elapsed;
                _positionSaveTimer.AutoReset = false;
            }
            _positionSaveTimer.Stop();
            _positionSaveTimer.Start();
        }

        /// <summary>
        /// Elapsed fires on a thread-pool thread. Dispatcher.Invoke runs the save on the UI thread,
        /// where db and _lastPosition are used, and blocks this thread until the save finishes.
        /// </summary>
        private void PositionSaveTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            _positionSaveTimer.Stop();
            Dispatcher.Invoke(new Action(SaveWindowPosition));
        }

        /// <summary>
        /// Coordinates are truncated to whole numbers, so 1200.7 is saved as 1200. Errors, for
        /// example from a disposed db, are swallowed.
        /// </summary>
        private void SaveWindowPosition()
        {
            try
            {
                db.SaveSetting("hostLeft", ((int)_lastPosition.X).ToString(CultureInfo.InvariantCulture));
                db.SaveSetting("hostTop", ((int)_lastPosition.Y).ToString(CultureInfo.InvariantCulture));
            }
            catch { /* no-op */ }
        }

        /// <summary>
        /// Turning Topmost off and back on re-asserts the window's place above whatever window just
        /// took focus.
        /// </summary>
        private void MainWindow_Deactivated(object sender, EventArgs e)
        {
            Topmost = false;
            Topmost = true;
        }

        /// <summary>
        /// Reuses the settings window while it is loaded. A save triggers LoadPosition, which
        /// re-applies size, position, font, opacity, theme and pets.
        /// </summary>
        private void SettingsBtn_Click(object sender, RoutedEventArgs e)
        {
            if (db == null || db.IsDisposed) return;
            if (settingsWindow == null || !settingsWindow.IsLoaded)
            {
                settingsWindow = new SettingsWindow(db, tts, () => DisableTotalcoinForSettings());
                settingsWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                settingsWindow.SettingsSaved += () => LoadPosition();
                settingsWindow.OpacityPreviewChanged += ApplyOpacity;
                settingsWindow.Owner = this;
                settingsWindow.Show();
            }
            else
            {
                settingsWindow.Activate();
            }
        }

        /// <summary>
        /// The settings window receives this as its callback for switching off the Totalcoin
        /// polling in the poller.
        /// </summary>
        private void DisableTotalcoinForSettings()
        {
            poller?.DisableTotalcoin();
        }

        /// <summary>
        /// Pause and resume are handed to the stats window as a pair around its Totalcoin picker.
        /// Pause calls the same poller method as the settings callback.
        /// </summary>
        private void PausePollerForTotalcoinPicker()
        {
            poller?.DisableTotalcoin();
        }

        private void ResumePollerAfterTotalcoinPicker()
        {
            poller?.StartTotalcoin();
        }

        /// <summary>
        /// Without a poller, returns an already-completed result with one failure and both dates
        /// truncated to midnight.
        /// </summary>
        private Task<TotalcoinHistorySyncResult> SyncTotalcoinHistoryFromDashboardAsync(DateTime from, DateTime to, CancellationToken cancellationToken)
        {
            if (poller != null)
            {
                return poller.SyncTotalcoinHistoryAsync(from, to, cancellationToken);
            }

            return Task.FromResult(new TotalcoinHistorySyncResult { From = from.Date, To = to.Date, Failed = 1 });
        }

        private void StatsBtn_Click(object sender, RoutedEventArgs e)
        {
            OpenStatsWindow();
        }

        /// <summary>
        /// Pets are hidden while the stats window is open and shown again when it closes. The
        /// restore flag records whether any pet was visible beforehand.
        /// </summary>
        private void OpenStatsWindow()
        {
            if (db == null || db.IsDisposed) return;
            try
            {
                if (statsWindow == null || !statsWindow.IsLoaded)
                {
                    restorePetAfterStats = AnyPetVisible();
                    if (restorePetAfterStats)
                    {
                        ForEachPetWindow(pet => pet.Hide());
                    }
                    statsWindow = new StatsWindow(
                        db,
                        tts,
                        () => PausePollerForTotalcoinPicker(),
                        () => ResumePollerAfterTotalcoinPicker(),
                        (from, to, cancellationToken) => SyncTotalcoinHistoryFromDashboardAsync(from, to, cancellationToken));
                    statsWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    statsWindow.SettingsSaved += () => LoadPosition();
                    // The handler clears statsWindow so the next call builds a new window instead
                    // of activating a closed one.
                    statsWindow.Closed += (s, e) =>
                    {
                        if (restorePetAfterStats) ForEachPetWindow(pet => pet.Show());
                        restorePetAfterStats = false;
                        statsWindow = null;
                    };
                    statsWindow.Owner = this;
                    statsWindow.Show();
                    // Maximized after Show, so the window is sized to the work area once it
                    // exists.
                    statsWindow.MaximizeToWorkArea();
                }
                else
                {
                    // When the window is already open, any pets that have become visible since are
                    // hidden again and marked to be restored.
                    if (AnyPetVisible())
                    {
                        restorePetAfterStats = true;
                        ForEachPetWindow(pet => pet.Hide());
                    }
                    statsWindow.Activate();
                    statsWindow.MaximizeToWorkArea();
                }
            }
            catch (Exception) { /* no-op */ }
        }

        /// <summary>
        /// Routes the tray and context-menu logout through the button handler so the confirmation
        /// and the guards apply.
        /// </summary>
        private void Logout()
        {
            LogoutBtn_Click(null, null);
        }

        private async void LogoutBtn_Click(object sender, RoutedEventArgs e)
        {
            // Blocks re-entry while a logout is running and after exit has started. isLoggingOut
            // is never cleared, because the window is hidden once logout completes.
            if (isLoggingOut || isExiting)
            {
                return;
            }

            if (MessageBox.Show(
                    "¡Deseas cerrar el sistema y cambiar de cuenta?",
                    "Cerrar sesiñon",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            isLoggingOut = true;

            // The device session is released before the local logout. Any failure there still ends
            // in LogoutAsync, so the user is always logged out locally.
            try
            {
                var session = CurrentSessionManager.CurrentSession;
                if (session != null)
                {
                    var membershipClient = new SupabaseMemberClient();
                    await membershipClient.ReleaseDeviceSessionAsync(
                        session.DeviceSessionId,
                        session.LoginToken);
                }

                await LogoutAsync(null);
            }
            catch (Exception)
            {
                await LogoutAsync(null);
            }
        }

        private async Task LogoutAsync(string message)
        {
            // Setting isExiting first, before the message box, makes timer handlers and payment
            // callbacks bail out while it is open, and lets OnClosing pass a real close through.
            isExiting = true;
            if (!string.IsNullOrWhiteSpace(message))
            {
                MessageBox.Show(message, "Sesión", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            // Timers and the poller are stopped before anything is disposed, so no tick or poll
            // can touch a disposed db, tts or sound player.
            membershipTimer?.Stop();
            deviceHeartbeatTimer?.Stop();
            activityPetTimer?.Stop();
            petProgressTimer?.Stop();
            updateCheckTimer?.Stop();
            poller?.Stop();

            if (poller != null)
            {
                // Unlike the exit path, this wait has no timeout. Logout does not continue until
                // the poller loop finishes.
                await poller.WaitForExitAsync();
            }

            try
            {
                paymentPopupWindow?.Close();
                ClosePetWindows();
                notifyIconWrapper?.Dispose();
                db?.Dispose();
                tts?.Dispose();
                soundPlayer?.Dispose();
            }
            catch
            {
                // El cierre de sesión continúa aunque falle la limpieza.
            }

            // Hidden rather than closed, because OnClosing would only let a real close through now
            // that isExiting is set. The App method then shows the login screen.
            Hide();
            await MercadoPagoNotify.App.LogoutAndShowLoginAsync(this);
        }

        // ============================ EVENTOS ============================

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Begin runs before DragMove because DragMove blocks until the button is released.
            // finally restores the visuals even if DragMove throws.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                BeginMainWindowDrag();

                try
                {
                    DragMove();
                }
                catch (InvalidOperationException)
                {
                    // DragMove solo funciona mientras el botón izquierdo sigue presionado.
                }
                finally
                {
                    EndMainWindowDrag();
                }
            }
        }

        /// <summary>
        /// Records whether the neon animations were running, so EndMainWindowDrag restarts only
        /// what was active. Removing the glow Effect is undone from the "GlowEffect" resource
        /// afterwards.
        /// </summary>
        private void BeginMainWindowDrag()
        {
            isDraggingMainWindow = true;
            resumeMainThemeAnimationsAfterDrag = mainThemeAnimationsStarted;

            // Durante arrastrar, WPF vuelve a evaluar efectos, opacidad y animaciones.
            // Desactivarlos evita que la ventana se sienta pesada.
            StopMainThemeAnimations();
            StopHeaderBreathing();
            RootBorder.Effect = null;
        }

        /// <summary>
        /// Takes the final position once, moves the pets once, and queues a single save in place of
        /// the per-move work skipped during the drag.
        /// </summary>
        private void EndMainWindowDrag()
        {
            isDraggingMainWindow = false;
            _lastPosition = new Point(Left, Top);

            // El avatar terminó su desfase visual; lo reacoplamos una sola vez.
            ForEachPetWindow(pet => pet.HostMoved());
            QueuePositionSave();

            // FindResource throws when the key is missing. The `as` cast turns a resource of
            // another type into null.
            RootBorder.Effect = FindResource("GlowEffect") as System.Windows.Media.Effects.Effect;
            StartHeaderBreathing();

            // The neon animations are restarted only if they were running before the drag and the
            // theme is still neon.
            if (resumeMainThemeAnimationsAfterDrag && IsNeonTheme())
            {
                StartMainThemeAnimations();
            }
            resumeMainThemeAnimationsAfterDrag = false;
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // NUNCA cerrar la ventana - solo en el método Exit
            if (isExiting || System.Windows.Application.Current?.Dispatcher?.HasShutdownStarted == true)
            {
                // Cerrando desde Exit(): hay que propagar el cierre.
                base.OnClosing(e);
                return;
            }

            // Any other close request is cancelled and becomes a hide, so the window instance, its
            // timers and the poller stay alive.
            e.Cancel = true;
            Hide();
        }

        /// <summary>
        /// The menu window is created on first use and reused until it closes. It opens at the
        /// click point converted to screen coordinates, and Handled stops further routing of the
        /// event.
        /// </summary>
        private void Window_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Un solo menú contextual para el programa (compacto, sin título)
            // con las acciones principales.
            if (mainContextMenuWindow == null)
            {
                mainContextMenuWindow = new TrayMenuWindow(
                    () => OpenStatsWindow(),
                    () => CheckForUpdatesManually(),
                    () => Logout(),
                    () => ExitFromMenu());
                mainContextMenuWindow.Owner = this;
                mainContextMenuWindow.Closed += (s, args) => mainContextMenuWindow = null;
            }
            var pos = PointToScreen(e.GetPosition(this));
            mainContextMenuWindow.ShowAt(pos.X, pos.Y);
            e.Handled = true;
        }

        private void ExitFromMenu()
        {
            Exit(null, null);
        }

        /// <summary>
        /// An async void wrapper, so the menu and any button bound to it can start the awaited
        /// shutdown.
        /// </summary>
        private async void Exit(object sender, RoutedEventArgs e)
        {
            await ExitApplicationAsync();
        }

        private async Task ExitApplicationAsync()
        {
            // The first caller sets the flag to 1 and continues, and every later caller returns at
            // once.
            if (Interlocked.Exchange(ref shutdownRequested, 1) != 0)
            {
                return;
            }

            isExiting = true;
            DebugLog("Solicitud de cierre terminado");

            try
            {
                // The poller is stopped before the timers and is then given at most 5 s to finish.
                // After a timeout, shutdown carries on and the loop is left running.
                poller?.Stop();
                membershipTimer?.Stop();
                deviceHeartbeatTimer?.Stop();
                activityPetTimer?.Stop();
                petProgressTimer?.Stop();
                updateCheckTimer?.Stop();

                if (poller != null)
                {
                    await WaitWithTimeoutAsync(poller.WaitForExitAsync(), TimeSpan.FromSeconds(5), "Notificacion loop_____");
                    DebugLog("Notification loop finalizado");
                }

                // Releasing the device session is also limited to 5 s. Its errors are only logged,
                // so they never block exit.
                var activeSession = CurrentSessionManager.CurrentSession;
                if (activeSession != null)
                {
                    try
                    {
                        var membershipClient = new SupabaseMemberClient();
                        await WaitWithTimeoutAsync(
                            membershipClient.ReleaseDeviceSessionAsync(
                                activeSession.DeviceSessionId,
                                activeSession.LoginToken),
                            TimeSpan.FromSeconds(5),
                            "Supabase device release");
                    }
                    catch (Exception ex)
                    {
                        DebugLog("Alerta: " + ex.Message);
                    }
                }

                // Guardar última posición si es razonable
                if (_lastPosition != default(System.Windows.Point) && db != null && !db.IsDisposed)
                {
                    db.SaveSetting("hostLeft", ((int)_lastPosition.X).ToString(CultureInfo.InvariantCulture));
                    db.SaveSetting("hostTop", ((int)_lastPosition.Y).ToString(CultureInfo.InvariantCulture));
                }

                tts?.Dispose();
                soundPlayer?.Dispose();
                _positionSaveTimer?.Dispose();
                notifyIconWrapper?.Dispose();
                paymentPopupWindow?.Close();
                settingsWindow?.Close();
                statsWindow?.Close();
                ClosePetWindows();
                // db is disposed last, after every window that might still read settings has been
                // closed.
                db?.Dispose();
            }
            catch (Exception ex)
            {
                DebugLog("Error en cleanup: " + ex.Message);
            }
            finally
            {
                DebugLog("Application.Shutdown llamado");
                // Runs in finally, so the application shuts down even when cleanup throws.
                Application.Current.Shutdown();
                DebugLog("Application.Shutdown completado");
            }
        }

        /// <summary>
        /// Races the task against a delay. If the task finishes first it is awaited so its
        /// exception reaches the caller. On a timeout, the stage is logged and the method returns
        /// without observing the task.
        /// </summary>
        private async Task WaitWithTimeoutAsync(Task task, TimeSpan timeout, string stage)
        {
            var completed = await Task.WhenAny(task, Task.Delay(timeout));
            if (completed != task)
            {
                DebugLog(stage + " tardÃ³");
                return;
            }

            await task;
        }

        /// <summary>
        /// Appends a local-time line to a log file under the local application data folder. The
        /// folder is created when missing, and any IO failure is swallowed.
        /// </summary>
        private void DebugLog(string message)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " - " + message;
            try
            {
                string localLogDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ExampleNotify");
                Directory.CreateDirectory(localLogDir);
                File.AppendAllText(Path.Combine(localLogDir, "for_debugging.log"), line + Environment.NewLine);
            }
            catch
            {
                // Diagnostico secundario: no puede bloquear el cierre.
            }
        }


        // ============================ ALERTAS ============================

        private void PlayPaymentAlert(double amt, string complemento = null)
        {
            string announce = db?.GetSetting("notification_mode", "sound") ?? "sound";
            string soundName = db?.GetSetting("sound_file", string.Empty) ?? string.Empty;

            if (announce.Equals("sound", StringComparison.OrdinalIgnoreCase) || announce.Equals("both", StringComparison.OrdinalIgnoreCase))
            {
                soundPlayer?.Play(soundName);
            }

            if (announce.Equals("amount", StringComparison.OrdinalIgnoreCase) || announce.Equals("both", StringComparison.OrdinalIgnoreCase))
            {
                tts?.SayAmount((decimal)amt, complemento);
            }
        }

        /// <summary>
        /// The flash overlay fades in over 120 ms to full opacity, eases to 0.25 by 620 ms, and is
        /// gone at 1300 ms. The panel's transform is replaced on every payment by a fresh scale
        /// that grows to 1.035 over 170 ms and reverses, 340 ms in total.
        /// </summary>
        private void StartFlash()
        {
            try
            {
                var flashAnimation = new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames();
                flashAnimation.KeyFrames.Add(new System.Windows.Media.Animation.EasingDoubleKeyFrame(0.0, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.Zero)));
                flashAnimation.KeyFrames.Add(new System.Windows.Media.Animation.EasingDoubleKeyFrame(1.0, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(120))));
                flashAnimation.KeyFrames.Add(new System.Windows.Media.Animation.EasingDoubleKeyFrame(0.25, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(620))));
                flashAnimation.KeyFrames.Add(new System.Windows.Media.Animation.EasingDoubleKeyFrame(0.0, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1300))));
                PaymentFlash.BeginAnimation(UIElement.OpacityProperty, flashAnimation);

                var scaleTransform = new ScaleTransform(1, 1);
                DisplayPanel.RenderTransformOrigin = new Point(0.5, 0.5);
                DisplayPanel.RenderTransform = scaleTransform;
                var bounceX = new System.Windows.Media.Animation.DoubleAnimation(1.0, 1.035, TimeSpan.FromMilliseconds(170))
                {
                    AutoReverse = true
                };
                var bounceY = new System.Windows.Media.Animation.DoubleAnimation(1.0, 1.035, TimeSpan.FromMilliseconds(170))
                {
                    AutoReverse = true
                };
                scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, bounceX);
                scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, bounceY);
            }
            catch (Exception) { /* no-op */ }
        }

        /// <summary>
        /// Groups thousands with commas and rounds to whole units. For example, 1234567.8 becomes
        /// "1,234,568". Values that round to zero produce no digits.
        /// </summary>
        private string CommaAmount(double value)
        {
            return value.ToString("#,###", CultureInfo.InvariantCulture);
        }

        // ============================ SESIÓN ============================

        private void LoadMemberAccount()
        {
            var session = CurrentSessionManager.CurrentSession;
            var email = session?.Email ?? "no identificado";
            txtMemberAccount.Text = email.Length > 18 ? email.Substring(0, 18) + "…" : email;
        }

        /// <summary>
        /// Every 30 s, a missing or expired session triggers LogoutAsync with a message. Setting
        /// isExiting there makes later ticks return.
        /// </summary>
        private void StartMembershipTimer()
        {
            if (membershipTimer != null) return;

            membershipTimer = new DispatcherTimer();
            membershipTimer.Interval = TimeSpan.FromSeconds(30);
            membershipTimer.Tick += async (s, e) =>
            {
                if (isLoggingOut || isExiting) return;

                var session = CurrentSessionManager.CurrentSession;
                if (session == null || session.IsExpired)
                {
                    await LogoutAsync("Tu sesión ha expirado. Inicia sesión nuevamente.");
                }
            };
            membershipTimer.Start();
        }

        /// <summary>
        /// Beats every 30 s and also once at once, with that first task discarded.
        /// </summary>
        private void StartDeviceHeartbeat()
        {
            if (deviceHeartbeatTimer != null) return;

            deviceHeartbeatTimer = new DispatcherTimer();
            deviceHeartbeatTimer.Interval = TimeSpan.FromSeconds(30);
            deviceHeartbeatTimer.Tick += async (s, e) => await RunDeviceHeartbeatAsync();
            deviceHeartbeatTimer.Start();
            _ = RunDeviceHeartbeatAsync();
        }

        private void StartActivityPetTimer()
        {
            if (activityPetTimer != null) return;

            activityPetTimer = new DispatcherTimer();
            activityPetTimer.Interval = TimeSpan.FromSeconds(1);
            activityPetTimer.Tick += ActivityPetTimer_Tick;
            activityPetTimer.Start();
        }

        /// <summary>
        /// Refreshing the quantity pets happens on every tick, even when no pet is visible.
        /// Everything after the visibility check, including updating wasUserIdle, is skipped while
        /// all pets are hidden.
        /// </summary>
        private void ActivityPetTimer_Tick(object sender, EventArgs e)
        {
            if (isExiting || db == null || db.IsDisposed) return;

            RefreshQuantityPets();
            if (!AnyPetVisible()) return;

            // Two or more seconds without input counts as idle. A change from idle to active
            // notifies the pets at most once every 18 s, and the pets chat at most once every 24
            // s.
            bool isUserIdle = UserActivityMonitor.GetIdleTime().TotalSeconds >= 2;
            if (wasUserIdle && !isUserIdle && DateTime.Now >= lastPetActivityBubbleAt.AddSeconds(18))
            {
                ForEachPetWindow(pet => pet.OnCustomerActivity());
                lastPetActivityBubbleAt = DateTime.Now;
            }

            if (DateTime.Now >= lastPetCompanionChatAt.AddSeconds(24))
            {
                PoseTwoPetsForYou();
                lastPetCompanionChatAt = DateTime.Now;
            }

            wasUserIdle = isUserIdle;
        }

        private void StartPetProgressTimer()
        {
            if (petProgressTimer != null) return;

            petProgressTimer = new DispatcherTimer();
            petProgressTimer.Interval = TimeSpan.FromMinutes(1);
            petProgressTimer.Tick += PetProgressTimer_Tick;
            petProgressTimer.Start();
        }

        /// <summary>
        /// Each minute adds one online minute, and every fifth minute also adds one experience
        /// point. Ticks 1 to 4 give 0 experience, and tick 5 gives 1 and resets the count. Nothing
        /// advances while the companion is disabled.
        /// </summary>
        private void PetProgressTimer_Tick(object sender, EventArgs e)
        {
            if (isExiting || db == null || db.IsDisposed || !ShouldShowCompanion()) return;

            petOnlineTickMinutes++;
            bool earnsExperience = petOnlineTickMinutes >= 5;
            if (earnsExperience)
            {
                petOnlineTickMinutes = 0;
            }

            // A level-up from online time makes the pets celebrate with an amount of 0.
            if (TryAwardPetExperience(earnsExperience ? 1 : 0, 1, 0, out int level, out _))
            {
                ForEachPetWindow(pet => pet.Celebrate(0, true, level));
            }
        }

        /// <summary>
        /// Checks every 30 minutes, plus once 2.5 s after startup on a thread-pool thread. For that
        /// reason the check methods marshal UI work through Dispatcher.Invoke.
        /// </summary>
        private void StartUpdateMonitor()
        {
            if (updateCheckTimer != null) return;
            updateCheckTimer = new DispatcherTimer();
            updateCheckTimer.Interval = TimeSpan.FromMinutes(30);
            updateCheckTimer.Tick += UpdateCheckTimer_Tick;
            updateCheckTimer.Start();
            _ = Task.Run(() => CheckForUpdatesAfterStartupAsync());
        }

        private async Task CheckForUpdatesAfterStartupAsync()
        {
            await Task.Delay(2500);
            await RunUpdateChecksAsync();
        }

        private async Task RunUpdateChecksAsync()
        {
            await CheckForUpdatesAsync();
            await CheckPosterUpdatesAsync();
        }

        /// <summary>
        /// A version different from the pending one, compared case-insensitively, is a new notice
        /// and is announced by the pets. The same version on later checks only refreshes the
        /// button. A null result or no update hides the button.
        /// </summary>
        private async Task CheckForUpdatesAsync()
        {
            try
            {
                var info = await UpdateChecker.CheckAsync(db?.GetSetting("update_manifest_url", string.Empty) ?? string.Empty);
                if (info?.HasUpdate == true)
                {
                    bool isNewNotice = pendingUpdate == null
                        || !string.Equals(pendingUpdate.Version, info.Version, StringComparison.OrdinalIgnoreCase);
                    pendingUpdate = info;
                    Dispatcher.Invoke(new Action(() => ShowUpdateButton(isNewNotice)));
                }
                else
                {
                    pendingUpdate = null;
                    Dispatcher.Invoke(new Action(HideUpdateButton));
                }
            }
            catch (Exception) { /* no-op */ }
        }

        /// <summary>
        /// A signature different from the stored one is saved before the pets are told. Later
        /// checks stay quiet even when no pet was open to receive the notice. A blank signature is
        /// ignored.
        /// </summary>
        private async Task CheckPosterUpdatesAsync()
        {
            try
            {
                var info = await PosterUpdateChecker.CheckAsync(db?.GetSetting("posterManifestUrl", string.Empty) ?? string.Empty);
                if (info == null || string.IsNullOrWhiteSpace(info.Signature))
                {
                    return;
                }

                string lastSignature = db?.GetSetting("lastPosterSignature", string.Empty) ?? string.Empty;
                if (!string.Equals(lastSignature, info.Signature, StringComparison.OrdinalIgnoreCase))
                {
                    db?.SaveSetting("lastPosterSignature", info.Signature);
                    Dispatcher.Invoke(new Action(() => ForEachPetWindow(pet => pet.OnPosterUpdateAvailable(info))));
                }
            }
            catch (Exception) { /* no-op */ }
        }

        /// <summary>
        /// A non-blank Error shows a warning. An update shows the button without a pet
        /// announcement. Everything else, including a null result, is reported as already up to
        /// date.
        /// </summary>
        private async void CheckForUpdatesManually()
        {
            if (db == null || db.IsDisposed || isExiting)
                return;
            try
            {
                var info = await UpdateChecker.CheckAsync(
                    db.GetSetting("update_manifest_url", string.Empty));
                if (!string.IsNullOrWhiteSpace(info?.Error))
                {
                    MessageBox.Show("No se pudo comprobar la disponibilidad de actualizaciÃ³n.", "ActualizaciÃ³n", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                if (info?.HasUpdate == true)
                {
                    pendingUpdate = info;
                    ShowUpdateButton(false);
                    MessageBox.Show((string.IsNullOrWhiteSpace(info.Version) ? "あップ" : "IdÃ¡neo disponible: " + info.Version) + ". Para instalar con el hlee j-fv\u6678 en la esquina izquierda.", "ActualizaciÃ³n", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    pendingUpdate = null;
                    HideUpdateButton();
                    MessageBox.Show("El programa ya estÃ¡ con la ultima versiÃ³n disponible.", "ActualizaciÃ³n", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception)
            {
                MessageBox.Show("No se pudo realizar el chequeo.", "ActualizaciÃ³n", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// The button pulses between 0.35 and 1.0 opacity, 680 ms each way, forever. Pets are told
        /// only when announce is true.
        /// </summary>
        private void ShowUpdateButton(bool announce)
        {
            btnUpdate.Visibility = Visibility.Visible;
            btnUpdate.Content = string.IsNullOrWhiteSpace(pendingUpdate?.Version) ? "あップ" : "disponible" + pendingUpdate.Version;
            var pulse = new System.Windows.Media.Animation.DoubleAnimation(0.35, 1.0, TimeSpan.FromMilliseconds(680))
            {
                AutoReverse = true,
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
                EasingFunction = new System.Windows.Media.Animation.SineEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut }
            };
            btnUpdate.BeginAnimation(UIElement.OpacityProperty, pulse);
            if (announce)
            {
                ForEachPetWindow(pet => pet.OnUpdateAvailable(pendingUpdate?.Version));
            }
        }

        /// <summary>
        /// The animation is removed before setting Opacity to 0, because a running animation would
        /// override the local value.
        /// </summary>
        private void HideUpdateButton()
        {
            btnUpdate.BeginAnimation(UIElement.OpacityProperty, null);
            btnUpdate.Opacity = 0;
            btnUpdate.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Does nothing unless the pending update carries a download URL.
        /// </summary>
        private void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(pendingUpdate?.DownloadUrl))
                return;
            try
            {
                var updateWindow = new UpdateDownloadWindow(pendingUpdate);
                updateWindow.Owner = this;
                updateWindow.Show();
            }
            catch (Exception) { /* no-op */ }
        }

        /// <summary>
        /// The task is discarded. Each check catches its own exceptions, so nothing escapes
        /// unobserved from this tick.
        /// </summary>
        private void UpdateCheckTimer_Tick(object sender, EventArgs e) { _ = RunUpdateChecksAsync(); }


        /// <summary>
        /// Skips sessions without a positive device id. A failure that looks permanent, or 6
        /// consecutive failures (about 3 minutes at 30 s intervals), forces a logout. Success
        /// resets the count, stamps the UTC online time, and saves the session when RememberMe is
        /// set.
        /// </summary>
        private async Task RunDeviceHeartbeatAsync()
        {
            if (isExiting || isLoggingOut) return;

            var session = CurrentSessionManager.CurrentSession;
            if (session == null || session.DeviceSessionId <= 0) return;

            var client = new SupabaseMemberClient();
            var heartbeat = await client.HeartbeatDeviceSessionAsync(
                session.DeviceSessionId,
                session.LoginToken,
                session.AccessToken);

            if (!heartbeat.Success)
            {
                consecutiveDeviceHeartbeatFailures++;
                if (IsPermanentDeviceHeartbeatFailure(heartbeat.Error)
                    || consecutiveDeviceHeartbeatFailures >= 6)
                {
                    await LogoutAsync("El dispositivo ha sido cerrado o sesión ha expirado. Ingrese nuevamente.");
                }
                return;
            }

            consecutiveDeviceHeartbeatFailures = 0;
            session.LastOnlineTime = DateTime.UtcNow;
            if (session.RememberMe)
            {
                OfflineLicenseManager.SaveSession(session);
            }
        }

        /// <summary>
        /// Trims and lowercases the error, then matches it against the listed fragments as
        /// substrings. A null or blank error counts as a transient failure.
        /// </summary>
        private bool IsPermanentDeviceHeartbeatFailure(string error)
        {
            if (string.IsNullOrWhiteSpace(error))
            {
                return false;
            }

            string value = error.Trim().ToLowerInvariant();
            return value.Contains("invalidÃ¡ron_sesión_")
                || value.Contains("sesión_no_vÃ¡lida")
                || value.Contains("sesiÃ³n no vÃ¡lida")
                || value.Contains("espir")
                || value.Contains("expira");
        }

    }
}
