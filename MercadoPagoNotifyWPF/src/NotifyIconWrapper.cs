/*
 * Puts the application's icon in the Windows tray and ties it to the WPF owner window: a right
 * click opens a TrayMenuWindow built from the four callbacks at the cursor, and a double click
 * shows the owner. Dispose removes the tray icon and closes the menu window.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows;
using System.Windows.Forms;

namespace MercadoPagoNotifyWPF
{
    public class NotifyIconWrapper : IDisposable
    {
        private NotifyIcon notifyIcon;
        private TrayMenuWindow menuWindow;

        public NotifyIconWrapper(Window owner, Action showAdmin, Action checkUpdate, Action logout, Action exitApp)
        {
            notifyIcon = new NotifyIcon();

            // The icon comes from the executable first, then from an app.ico resource, with the
            // stock application icon as the last fallback.
            Icon appIcon = System.Drawing.Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);

            if (appIcon == null)
            {
                var iconUri = new Uri("app.ico", UriKind.Relative);
                var stream = System.Windows.Application.GetResourceStream(iconUri)?.Stream;
                appIcon = stream != null ? new System.Drawing.Icon(stream) : SystemIcons.Application;
            }

            notifyIcon.Icon = appIcon;
            notifyIcon.Text = "NotificaciónPagosQR 2026";
            notifyIcon.Visible = true;

            menuWindow = new TrayMenuWindow(showAdmin, checkUpdate, logout, exitApp);
            menuWindow.Owner = owner;

            notifyIcon.MouseUp += (s, e) =>
            {
                if (e.Button == MouseButtons.Right)
                {
                    // Tray events are marshalled onto the owner's dispatcher, the thread that owns
                    // the menu window.
                    owner.Dispatcher.Invoke(() =>
                    {
                        // Control.MousePosition is in screen pixels and is passed to
                        // ShowAtPhysical as such.
                        var mousePos = System.Windows.Forms.Control.MousePosition;
                        menuWindow.ShowAtPhysical(mousePos, owner);
                    });
                }
            };

            notifyIcon.DoubleClick += (s, e) =>
            {
                owner.Dispatcher.Invoke(owner.Show);
            };
        }

        public void Dispose()
        {
            if (notifyIcon != null)
            {
                // Hiding first removes the icon from the tray; fields are nulled so a second
                // Dispose does nothing.
                notifyIcon.Visible = false;
                notifyIcon.Dispose();
                notifyIcon = null;
            }

            if (menuWindow != null)
            {
                try
                {
                    menuWindow.Hide();
                    menuWindow.Close();
                }
                catch { }
                menuWindow = null;
            }
        }
    }
}
