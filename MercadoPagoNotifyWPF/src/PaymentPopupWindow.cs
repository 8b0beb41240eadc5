/*
 * Shows a payment notification popup that slides in at the bottom-right of the screen and closes
 * itself after a set time. The constructor formats the amount, currency, method and time into text
 * blocks, clamps the display duration and applies one of two color themes. When the window loads,
 * it is positioned, plays its entrance animations, waits the clamped number of seconds, and then
 * plays exit animations; the window closes when the exit fade completes. A size-change handler
 * rounds the corners of the root and the card by clipping them to the current sizes.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace MercadoPagoNotifyWPF
{
    public partial class PaymentPopupWindow : Window
    {
        /// <summary>
        /// Theme names are compared case-insensitively; any other value, including null, selects
        /// the classic theme.
        /// </summary>
        private const string ThemeNeon = "neon";
        /// <summary>
        /// Set once in the constructor and read after the load delay to decide how long the popup
        /// stays on screen.
        /// </summary>
        private readonly double visibleSeconds;

        public PaymentPopupWindow(double amount, string currency, string method, string time, double visibleSeconds, string theme)
        {
            InitializeComponent();

            // Clamped to 1–30 seconds: 0.5 becomes 1, 45 becomes 30, and 5 stays 5.
            this.visibleSeconds = Math.Max(1, Math.Min(30, visibleSeconds));
            // No culture is passed, so the decimal separator follows the current culture; 12.5
            // with "brl" gives "12.50 BRL" or "12,50 BRL".
            txtAmount.Text = string.Format("{0:0.00} {1}", amount, NormalizeCurrency(currency));
            txtMethod.Text = method;
            txtTime.Text = FormatTime(time);
            // Runs after InitializeComponent because the theme methods set named elements and look
            // up XAML effect resources.
            ApplyTheme(theme);
            // Positioning waits for Loaded, and the close timer starts only then.
            Loaded += PaymentPopupWindow_Loaded;
        }

        public void ApplyTheme(string theme)
        {
            if (string.Equals(theme, ThemeNeon, StringComparison.OrdinalIgnoreCase))
            {
                ApplyNeonTheme();
            }
            else
            {
                ApplyClassicTheme();
            }
        }

        private void PaymentPopupWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The corner radius is capped at 18 and at half the smaller side, so a 300×30 window
            // gets a radius of 15.
            double radius = Math.Min(18, Math.Min(ActualWidth, ActualHeight) / 2);
            Root.Clip = new RectangleGeometry(new Rect(0, 0, ActualWidth, ActualHeight), radius, radius);
            // The card is clipped to its own size rather than the window's, using the same radius,
            // so its corners match the root's.
            CardBorder.Clip = new RectangleGeometry(new Rect(0, 0, CardBorder.ActualWidth, CardBorder.ActualHeight), radius, radius);
        }

        private void ApplyClassicTheme()
        {
            // Both theme methods set the same properties, so switching from neon back to classic
            // leaves no purple border or neon colors behind.
            CardBorder.BorderThickness = new Thickness(0);
            CardBorder.BorderBrush = Brushes.Transparent;
            CardBorder.Background = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 1),
                GradientStops =
                {
                    new GradientStop(ToColor("#07140C"), 0),
                    new GradientStop(ToColor("#062B13"), 0.48),
                    new GradientStop(ToColor("#020904"), 1)
                }
            };
            AmbientGlow.Fill = ToBrush("#00D35F");
            PulseRing.Stroke = ToBrush("#4CFF9D");
            TitleText.Foreground = ToBrush("#C8FFE0");
            txtAmount.Foreground = Brushes.White;
            // FindResource throws if no resource with this key can be found.
            txtAmount.Effect = (Effect)FindResource("ClassicGlow");
            MethodChip.Background = ToBrush("#082B16");
            txtMethod.Foreground = ToBrush("#8CFFB3");
            txtTime.Foreground = ToBrush("#8AA995");
            CheckCircle.Fill = ToBrush("#00C853");
            CheckCircle.Effect = (Effect)FindResource("ClassicGreenGlow");
            CheckMark.Foreground = Brushes.White;
            ShineBar.Background = CreateShineBrush("#9DFFC4");
        }

        private void ApplyNeonTheme()
        {
            CardBorder.BorderThickness = new Thickness(1);
            CardBorder.BorderBrush = ToBrush("#6F3DFF");
            CardBorder.Background = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 1),
                GradientStops =
                {
                    new GradientStop(ToColor("#08051F"), 0),
                    new GradientStop(ToColor("#180B3A"), 0.42),
                    new GradientStop(ToColor("#03284E"), 0.72),
                    new GradientStop(ToColor("#021017"), 1)
                }
            };
            AmbientGlow.Fill = ToBrush("#7A2FFF");
            PulseRing.Stroke = ToBrush("#00E5FF");
            TitleText.Foreground = ToBrush("#B9F7FF");
            txtAmount.Foreground = ToBrush("#F5FBFF");
            txtAmount.Effect = (Effect)FindResource("NeonTitleGlow");
            MethodChip.Background = ToBrush("#16053C");
            txtMethod.Foreground = ToBrush("#72E7FF");
            txtTime.Foreground = ToBrush("#CDB7FF");
            CheckCircle.Fill = ToBrush("#00E676");
            // The check circle reuses the amount's glow instead of a separate green glow.
            CheckCircle.Effect = (Effect)FindResource("NeonTitleGlow");
            CheckMark.Foreground = ToBrush("#F5FBFF");
            ShineBar.Background = CreateShineBrush("#00E5FF");
        }

        /// <summary>
        /// A horizontal gradient that is dark at both edges and peaks in the accent color at 48%
        /// width; only the center color differs between themes.
        /// </summary>
        private Brush CreateShineBrush(string accentColor)
        {
            return new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 0),
                GradientStops =
                {
                    new GradientStop(ToColor("#0D2A1C"), 0),
                    new GradientStop(ToColor(accentColor), 0.48),
                    new GradientStop(ToColor("#0D2A1C"), 1)
                }
            };
        }

        private Brush ToBrush(string hexColor)
        {
            // Accepts any string that BrushConverter can parse and throws on one it can't.
            return (Brush)new BrushConverter().ConvertFromString(hexColor);
        }

        private Color ToColor(string hexColor)
        {
            return (Color)ColorConverter.ConvertFromString(hexColor);
        }

        /// <summary>
        /// The continuation after the await runs on the UI thread, so AnimateOut can touch the
        /// elements directly.
        /// </summary>
        private async void PaymentPopupWindow_Loaded(object sender, RoutedEventArgs e)
        {
            PositionBottomRight();
            AnimateIn();
            await Task.Delay(TimeSpan.FromSeconds(visibleSeconds));
            AnimateOut();
        }

        private void PositionBottomRight()
        {
            // WorkArea excludes the taskbar; subtracting the declared Width and Height leaves
            // margins of 28 on the right and 36 at the bottom.
            Rect area = SystemParameters.WorkArea;
            Left = area.Right - Width - 28;
            Top = area.Bottom - Height - 36;
        }

        private void AnimateIn()
        {
            // An amplitude of 0.32 makes the scale overshoot slightly past 1 before it settles.
            BackEase backEase = new BackEase { Amplitude = 0.32, EasingMode = EasingMode.EaseOut };
            CubicEase cubic = new CubicEase { EasingMode = EasingMode.EaseOut };
            Root.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(260)) { EasingFunction = cubic });
            RootScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.88, 1, TimeSpan.FromMilliseconds(430)) { EasingFunction = backEase });
            RootScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.88, 1, TimeSpan.FromMilliseconds(430)) { EasingFunction = backEase });
            RootMove.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(22, 0, TimeSpan.FromMilliseconds(360)) { EasingFunction = cubic });
            // The fade-in starts at 160 ms and peaks at 0.92 by 680 ms; AutoReverse then fades it
            // back to 0 by 1200 ms.
            ShineBar.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 0.92, TimeSpan.FromMilliseconds(520)) { BeginTime = TimeSpan.FromMilliseconds(160), AutoReverse = true });
            // The shine band sweeps from left of the card (−110) to beyond its right edge (540) in
            // 980 ms.
            ShineMove.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(-110, 540, TimeSpan.FromMilliseconds(980)) { BeginTime = TimeSpan.FromMilliseconds(140), EasingFunction = cubic });
            // The pulse ring starts at 250 ms and grows from 0.42 to 1.72 while fading out, so it
            // finishes at 1750 ms.
            PulseRing.BeginAnimation(OpacityProperty, new DoubleAnimation(0.9, 0, TimeSpan.FromMilliseconds(1500)) { BeginTime = TimeSpan.FromMilliseconds(250), EasingFunction = cubic });
            PulseRingScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.42, 1.72, TimeSpan.FromMilliseconds(1500)) { BeginTime = TimeSpan.FromMilliseconds(250), EasingFunction = cubic });
            PulseRingScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.42, 1.72, TimeSpan.FromMilliseconds(1500)) { BeginTime = TimeSpan.FromMilliseconds(250), EasingFunction = cubic });
        }

        private void AnimateOut()
        {
            CubicEase cubic = new CubicEase { EasingMode = EasingMode.EaseIn };
            DoubleAnimation fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(260)) { EasingFunction = cubic };
            // Closing is tied to the opacity fade; the other exit animations also last 260 ms, so
            // they end at the same moment.
            fadeOut.Completed += delegate { Close(); };
            // Starting a new animation replaces the entrance animation on the same property and
            // begins from 1.
            Root.BeginAnimation(OpacityProperty, fadeOut);
            RootMove.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, 18, TimeSpan.FromMilliseconds(260)) { EasingFunction = cubic });
            RootScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1, 0.96, TimeSpan.FromMilliseconds(260)) { EasingFunction = cubic });
            RootScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(1, 0.96, TimeSpan.FromMilliseconds(260)) { EasingFunction = cubic });
        }

        private string FormatTime(string receivedTime)
        {
            DateTime parsed;
            // TryParse uses the current culture; a null or unparseable string falls back to the
            // current local time, so a time is always shown.
            return DateTime.TryParse(receivedTime, out parsed)
                ? parsed.ToString("dd/MM HH:mm:ss", CultureInfo.InvariantCulture)
                : DateTime.Now.ToString("dd/MM HH:mm:ss", CultureInfo.InvariantCulture);
        }

        private string NormalizeCurrency(string receivedCurrency)
        {
            // Null or blank input becomes "BRL"; " usd " becomes "USD".
            return string.IsNullOrWhiteSpace(receivedCurrency) ? "BRL" : receivedCurrency.Trim().ToUpperInvariant();
        }
    }
}
