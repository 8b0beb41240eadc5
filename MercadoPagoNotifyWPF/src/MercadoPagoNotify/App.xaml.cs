/*
 * Starts the WPF app. It first tries to restore a remembered session and falls back to a modal
 * LoginWindow. It then records the session in CurrentSession and CurrentSessionManager before
 * showing MainWindow. Restoring needs the saved session to pass offline validation, then an online
 * check that it is not expired, then a successful device-session claim; any failure or exception
 * deletes the saved session. LogoutAndShowLoginAsync repeats the login step while the app runs and
 * swaps the main window. An AssemblyResolve handler appends unresolved assembly names to a startup
 * log.
 */
using MercadoPagoNotifyWPF;
using System;
using System.Reflection;
using System.Windows;

namespace MercadoPagoNotify
{
    public class App : System.Windows.Application
    {
        public static SessionInfo CurrentSession { get; private set; }

        [STAThread]
        public static void Main()
        {
            new App().Run();
        }

        protected override async void OnStartup(StartupEventArgs e)
        {
            // Registered first so that resolution misses during the rest of startup get logged.
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
            base.OnStartup(e);
            // OnExplicitShutdown keeps the app alive when the login dialog closes while no main
            // window exists. It switches to OnMainWindowClose once MainWindow is set.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            var session = await TryRestoreSessionAsync();
            if (session == null)
            {
                var loginWindow = new LoginWindow();
                // Cancelling the dialog, or closing it with a true result but no session, ends the
                // app.
                if (loginWindow.ShowDialog() != true || loginWindow.Session == null)
                {
                    Shutdown();
                    return;
                }
                session = loginWindow.Session;
            }

            CurrentSession = session;
            CurrentSessionManager.SetSession(session);

            var mainWindow = new MainWindow();
            MainWindow = mainWindow;
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            mainWindow.Show();
        }

        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var self = Assembly.GetExecutingAssembly().Location;
            // Names containing MercadoPagoNotify are skipped without logging. Every path returns
            // null, so the handler never supplies an assembly.
            if (args.Name?.IndexOf("MercadoPagoNotify", StringComparison.OrdinalIgnoreCase) >= 0)
                return null;
            string log = "AssemblyResolve_Miss:" + args.Name + "|base=" + baseDir + "|self=" + self;
            // Errors while writing the log are swallowed so the handler itself never throws.
            try
            {
                string logDir = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MercadoPagoNotify");
                System.IO.Directory.CreateDirectory(logDir);
                System.IO.File.AppendAllText(
                    System.IO.Path.Combine(logDir, "startup.log"),
                    DateTime.Now.ToString("HH:mm:ss.fff") + " " + log + Environment.NewLine);
            }
            catch { }
            return null;
        }

        // -----------------------------------------------------------------------
        // Unified Login/Logout Entry Points
        // -----------------------------------------------------------------------

        public static async System.Threading.Tasks.Task LogoutAndShowLoginAsync(Window currentWindow)
        {
            // The old session is dropped and its saved copy deleted before login is shown, so
            // cancelling leaves nothing to restore on the next start.
            CurrentSession = null;
            CurrentSessionManager.Clear();
            OfflineLicenseManager.DeleteSession();

            var loginWindow = new LoginWindow();
            if (loginWindow.ShowDialog() != true || loginWindow.Session == null)
            {
                System.Windows.Application.Current.Shutdown();
                return;
            }

            CurrentSession = loginWindow.Session;
            CurrentSessionManager.SetSession(loginWindow.Session);
            var mainWindow = new MainWindow();
            // The new window becomes MainWindow before the old one closes. Under
            // OnMainWindowClose, closing currentWindow then does not shut the app down.
            System.Windows.Application.Current.MainWindow = mainWindow;
            mainWindow.Show();
            currentWindow?.Close();
            await System.Threading.Tasks.Task.CompletedTask;
        }

        private async System.Threading.Tasks.Task<SessionInfo> TryRestoreSessionAsync()
        {
            var session = OfflineLicenseManager.LoadSession();
            // Sessions saved without RememberMe are not restored, but they are also not deleted
            // here.
            if (session == null || !session.RememberMe)
                return null;

            // The app id is overwritten with the running app's id before offline validation.
            session.AppId = CurrentSessionManager.CurrentAppId;

            if (!OfflineLicenseManager.ValidateOffline(session).IsValid)
            {
                OfflineLicenseManager.DeleteSession();
                return null;
            }

            try
            {
                var supabaseService = new SupabaseMemberClient();
                var checkResult = await supabaseService.GetUserSessionAnonAsync(session.UserId);
                if (checkResult == null || checkResult.IsExpired)
                {
                    OfflineLicenseManager.DeleteSession();
                    return null;
                }
                // The server's session id and expiry replace the saved ones. Each restore gets the
                // current hardware id and a fresh login token before the device session is
                // claimed.
                session.UserSessionId = checkResult.UserSessionId;
                session.ExpireAt = checkResult.ExpireAt;
                session.HardwareId = CurrentSessionManager.HardwareId;
                session.LoginToken = Guid.NewGuid().ToString("N");

                var claimResult = await supabaseService.ClaimDeviceSessionAsync(session, Environment.MachineName);
                if (!claimResult.Success)
                {
                    OfflineLicenseManager.DeleteSession();
                    return null;
                }

                session.DeviceSessionId = claimResult.DeviceSessionId;
                // The time is recorded in UTC, and the refreshed session is then handed to
                // UpdateLastRunTime.
                session.LastOnlineTime = DateTime.UtcNow;
                OfflineLicenseManager.UpdateLastRunTime(session);
                return session;
            }
            catch
            {
                // Any network or service error also discards the saved session, so a remembered
                // session cannot be restored while offline and login is shown instead.
                OfflineLicenseManager.DeleteSession();
                return null;
            }
        }
    }
}
