/*
 * A small popup used as the tray menu. It is placed at a given screen point, clamped inside the
 * work area, and each item hides the window before running the action the owner passed in for it.
 * Losing focus also only hides it, so the same instance can be shown again.
 */
using System;
using System.Windows;

namespace MercadoPagoNotifyWPF
{
    public partial class TrayMenuWindow : Window
    {
        private readonly Action showAdmin;
        private readonly Action checkUpdate;
        private readonly Action logout;
        private readonly Action exitApp;

        public TrayMenuWindow(Action showAdmin, Action checkUpdate, Action logout, Action exitApp)
        {
            InitializeComponent();
            this.showAdmin = showAdmin;
            this.checkUpdate = checkUpdate;
            this.logout = logout;
            this.exitApp = exitApp;
        }

        /// <summary>
        /// Shows the menu at a screen point in WPF units, kept inside the work area.
        /// </summary>
        public void ShowAt(double x, double y)
        {
            // Shown and laid out first so that ActualWidth and ActualHeight hold the real size
            // used for clamping.
            Show();
            UpdateLayout();
            Rect area = SystemParameters.WorkArea;
            // With a work area 1920 wide and a menu 200 wide, x 1850 gives Left 1720 and x -10
            // gives 0. A menu wider than the area is pinned to the area's left edge.
            Left = Math.Max(area.Left, Math.Min(x, area.Right - ActualWidth));
            Top = Math.Max(area.Top, Math.Min(y, area.Bottom - ActualHeight));
            Activate();
        }

        /// <summary>
        /// Turns physical screen pixels into WPF units with the owner's DPI before showing.
        /// </summary>
        public void ShowAtPhysical(System.Drawing.Point pixels, Window owner)
        {
            var point = new Point(pixels.X, pixels.Y);
            var source = owner == null ? null : PresentationSource.FromVisual(owner);
            // Without an owner or its presentation source the pixels are used unchanged as WPF
            // units, which matches only at 100% scaling. At 150% scaling the transform turns pixel
            // 1500 into 1000 units.
            if (source?.CompositionTarget != null)
            {
                point = source.CompositionTarget.TransformFromDevice.Transform(point);
            }
            ShowAt(point.X, point.Y);
        }

        private void Run(Action action)
        {
            // Hidden before the action runs, so anything the action opens is not left behind the
            // menu.
            Hide();
            action?.Invoke();
        }

        private void ShowAdmin_Click(object sender, RoutedEventArgs e) => Run(showAdmin);

        private void CheckUpdate_Click(object sender, RoutedEventArgs e) => Run(checkUpdate);

        private void Logout_Click(object sender, RoutedEventArgs e) => Run(logout);

        private void Exit_Click(object sender, RoutedEventArgs e) => Run(exitApp);

        private void Menu_Deactivated(object sender, EventArgs e)
        {
            Hide();
        }
    }
}
