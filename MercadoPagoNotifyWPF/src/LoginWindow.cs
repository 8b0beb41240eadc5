/*
 * Runs the sign-in dialog: it checks the entered email and password, signs in through
 * SupabaseMemberClient, fetches the user's license session, rejects expired ones, claims a device
 * session for this machine, then hands the result to CurrentSessionManager and the offline cache.
 * Each failure shows a message, re-enables the login button and leaves the window open for another
 * try. Only a full success sets Session, returns DialogResult true and closes, so callers should
 * read Session only after a true result.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MercadoPagoNotifyWPF
{
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// Set only at the end of a successful PerformLogin; stays null when the dialog is
        /// cancelled or every attempt fails.
        /// </summary>
        public SessionInfo Session { get; private set; }

        public LoginWindow()
        {
            InitializeComponent();

            // Cargar credenciales guardadas
            var cached = OfflineLicenseManager.LoadSession();
            // A cached session only pre-fills the form; the user still has to type the password
            // and sign in again.
            if (!string.IsNullOrWhiteSpace(cached?.Email))
            {
                EmailTextBox.Text = cached.Email;
                RememberMeCheckBox.IsChecked = cached.RememberMe;
            }

            EmailTextBox.Focus();
        }

        private async void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            // The email is trimmed but the password is passed exactly as typed.
            var email = EmailTextBox.Text.Trim();
            var pass = PasswordBox.Password;

            if (string.IsNullOrWhiteSpace(email))
            {
                ShowError("Ingresa tu correo electr\u00f3nico");
                return;
            }

            if (string.IsNullOrWhiteSpace(pass))
            {
                ShowError("Ingresa tu contrase\u00f1a");
                return;
            }

            // Disabled for the whole attempt so a second click cannot start a parallel login;
            // every exit path that keeps the window open turns it back on.
            LoginButton.IsEnabled = false;
            StatusText.Text = "Iniciando sesi\u00f3n...";
            HideError();

            try
            {
                // An indeterminate checkbox (null) counts as not remembering.
                await PerformLogin(email, pass, RememberMeCheckBox.IsChecked ?? false);
            }
            catch (Exception ex)
            {
                // Only thrown exceptions arrive here; refusals reported by the client come back as
                // results and are handled inside PerformLogin.
                ShowError("Error de conexi\u00f3n: " + ex.Message);
                LoginButton.IsEnabled = true;
                StatusText.Text = "Error de conexi\u00f3n";
            }
        }

        private async Task PerformLogin(string email, string pass, bool rememberMe)
        {
            var client = new SupabaseMemberClient();

            // Login en Supabase Auth
            StatusText.Text = "Verificando credenciales...";
            var auth = await client.LoginAsync(email, pass);

            if (!auth.Success)
            {
                ShowError(auth.Error ?? "Error desconocido");
                LoginButton.IsEnabled = true;
                StatusText.Text = "Credenciales inv\u00e1lidas";
                return;
            }

            // Generar token de sesi\u00f3n \u00fanico
            var loginToken = Guid.NewGuid().ToString("N");
            var hardwareId = CurrentSessionManager.HardwareId;

            // Obtener sesi\u00f3n del usuario
            StatusText.Text = "Obteniendo datos de licencia...";
            var session = await client.GetUserSessionAsync(auth.UserId, auth.AccessToken);

            if (session == null)
            {
                ShowError("No tienes acceso a esta aplicaci\u00f3n");
                LoginButton.IsEnabled = true;
                StatusText.Text = "Sin licencia";
                return;
            }

            // Completar datos de sesi\u00f3n
            session.Email = auth.Email;
            session.UserId = auth.UserId;
            // The server's session is completed with local values before the expiry check and the
            // device claim, since ClaimDeviceSessionAsync receives this whole object.
            session.AppId = CurrentSessionManager.CurrentAppId;
            session.HardwareId = hardwareId;
            session.LoginToken = loginToken;
            session.AccessToken = auth.AccessToken;
            session.RememberMe = rememberMe;

            // An expired license also wipes any cached session, so the next start cannot pre-fill
            // the form from it.
            if (session.IsExpired)
            {
                // Limpiar cach\u00e9 si la licencia est\u00e1 expirada
                OfflineLicenseManager.DeleteSession();
                ShowError("Tu licencia ha expirado");
                LoginButton.IsEnabled = true;
                StatusText.Text = "Licencia expirada";
                return;
            }

            // Reclamar sesi\u00f3n en el dispositivo
            StatusText.Text = "Activando dispositivo...";
            var claimResult = await client.ClaimDeviceSessionAsync(session, System.Environment.MachineName, auth.AccessToken);

            if (!claimResult.Success)
            {
                ShowError(claimResult.Error ?? "Error al activar dispositivo");
                LoginButton.IsEnabled = true;
                StatusText.Text = "Error de activaci\u00f3n";
                return;
            }

            // Set only after a successful claim, so the cache written below includes this id.
            session.DeviceSessionId = claimResult.DeviceSessionId;

            // Activar sesi\u00f3n actual
            CurrentSessionManager.SetSession(session);

            // Solo guardar cach\u00e9 si "Mantener sesi\u00f3n" est\u00e1 marcado
            // De lo contrario, eliminar cualquier cach\u00e9 existente
            if (rememberMe)
            {
                // Saved after SetSession so the cache holds the completed session; SaveSession
                // also stamps LastRunTime on it.
                OfflineLicenseManager.SaveSession(session);
            }
            else
            {
                OfflineLicenseManager.DeleteSession();
            }

            // Registrar en log (fire and forget)
            _ = Task.Run(async () =>
                await client.InsertLoginLogAsync(
                    auth.UserId,
                    auth.Email,
                    hardwareId,
                    auth.AccessToken
                )
            );

            // Cerrar con \u00e9xito
            Session = session;
            // The login log insert has only been started on the thread pool and is not awaited, so
            // its outcome never affects the result. Assigning DialogResult works only when the
            // window was opened with ShowDialog.
            DialogResult = true;
            Close();
        }

        private void ShowError(string message)
        {
            ErrorText.Text = message;
            ErrorBorder.Visibility = Visibility.Visible;
        }

        private void HideError()
        {
            ErrorBorder.Visibility = Visibility.Collapsed;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // The cancel path: DialogResult false and Session stays null.
            DialogResult = false;
            Close();
        }

        private void Title_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Lets the window be dragged from its title area while the button is held down.
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }
    }
}
