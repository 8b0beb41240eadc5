/*
 * Edits the stored program settings in a window: controls are filled from DB when the window
 * loads, the test buttons act on the current unsaved field values, and SaveSettings writes
 * everything back in one batch. The two colour choices wait in pendingBgColor and pendingTextColor
 * until a save. The saved flag decides whether OnClosed puts back the opacity preview, voice and
 * language that the window changed on the live objects while it was open. SettingsSaved tells the
 * owner to reload after a save and after a Totalcoin connect or disconnect. OpacityPreviewChanged
 * sends slider moves out as they happen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;

namespace MercadoPagoNotifyWPF
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Settings store, read by key with a fallback default and written in batches through
        /// SaveSettings. The constructor reads from it at once, so unlike tts it has to be
        /// non-null.
        /// </summary>
        private DB db;
        /// <summary>
        /// Optional speech engine. Each use in this window checks for null, so the dialog still
        /// works when no engine is passed.
        /// </summary>
        private TTS tts;
        /// <summary>
        /// Set to true only as the last step of a LoadAll run that throws nothing. Until then
        /// OpacityChanged drops slider events, so moving the slider to the stored value during
        /// loading sends no preview.
        /// </summary>
        private bool settingsLoaded = false;
        /// <summary>
        /// Plays sounds for the "test" button only, and is disposed in OnClosed.
        /// </summary>
        private readonly PaymentSoundPlayer previewSound = new();
        /// <summary>
        /// Filled by LoadBuiltInSounds and bound directly as the combo's ItemsSource. It is
        /// cleared, refilled and sorted in place on each scan.
        /// </summary>
        private readonly List<BuiltInSound> builtInSounds = new();
        /// <summary>
        /// Opacity as stored when the window opened. OnClosed sends it back through
        /// OpacityPreviewChanged if nothing was saved.
        /// </summary>
        private readonly double originalOpacity;
        private readonly string originalVoiceId;
        private readonly string originalLanguage;
        private bool saved;
        private bool isAuthorizing;
        /// <summary>
        /// Called on a successful disconnect, before the disabled state is written to the store.
        /// </summary>
        private readonly Action disableTotalcoin;
        /// <summary>
        /// Start from the stored colours, so a save without picking writes the same values back.
        /// </summary>
        private string pendingBgColor;
        private string pendingTextColor;

        /// <summary>
        /// Raised after a successful SaveSettings and after the Totalcoin connect and disconnect
        /// handlers, which write to the store on their own.
        /// </summary>
        public event Action SettingsSaved;
        /// <summary>
        /// Carries the slider value clamped to the range 0.5–1.0.
        /// </summary>
        public event Action<double> OpacityPreviewChanged;

        public SettingsWindow(DB db, TTS tts, Action disableTotalcoin = null)
        {
            InitializeComponent();
            this.db = db;
            this.tts = tts;
            // The live voice and language, given back on a close without saving, since "Probar
            // voz" changes them.
            originalVoiceId = tts?.SelectedVoiceId;
            originalLanguage = tts?.Language;
            this.disableTotalcoin = disableTotalcoin;
            // The defaults carry an alpha byte (#AARRGGBB), while colours picked in this window
            // are written as six hex digits with no alpha.
            pendingBgColor = db.GetSetting("bg_color", "#FF0d0120");
            pendingTextColor = db.GetSetting("text_color", "#FFFFFFFF");
            // Invariant culture is used so that "0.85" parses the same under a comma-decimal
            // locale. A value that cannot be parsed counts as fully opaque.
            originalOpacity = double.TryParse(db.GetSetting("window_opacity", "1.0"),
                System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double parsedOpacity) ? parsedOpacity : 1.0;
        }

        // =========================================================
        //  CARGAR SETTINGS
        // =========================================================
        private void LoadAll(object sender, RoutedEventArgs e)
        {
            // Load handler that copies every stored setting into its control. If any step throws,
            // the empty catch hides it: controls set before the failure keep their values, and
            // settingsLoaded stays false, so slider moves then send no preview.
            try
            {
                // Each pair holds the stored code as Key and the shown label as Value. With
                // SelectedValuePath set to "Key", SelectedValue reads and writes the code. A
                // stored code missing from this list leaves nothing selected, and later reads fall
                // back to "es-AR".
                cmbLanguage.ItemsSource = new[]
                {
                    new KeyValuePair<string, string>("es-AR", "Español Argentina"),
                    new KeyValuePair<string, string>("es-ES", "Español España"),
                    new KeyValuePair<string, string>("en-US", "English"),
                };
                cmbLanguage.DisplayMemberPath = "Value";
                cmbLanguage.SelectedValuePath = "Key";
                cmbLanguage.SelectedValue = db.GetSetting("language", "es-AR");

                // Voices are bound only when an engine with at least one voice exists. Otherwise
                // cmbVoice stays empty and SaveSettings writes no "voice" key.
                if (tts != null && tts.AvailableVoices.Count > 0)
                {
                    cmbVoice.ItemsSource = tts.AvailableVoices;

                    // This changes the live engine. It is undone in OnClosed from
                    // originalLanguage, which was captured before this line, unless the user
                    // saves.
                    tts.Language = cmbLanguage.SelectedValue?.ToString() ?? "es-AR";
                    var savedVoice = db.GetSetting("voice", "");
                    // Buscar por id o por displayName
                    cmbVoice.SelectedItem =
                    tts.AvailableVoices.FirstOrDefault(v =>
                        v.Id.Equals(savedVoice ?? "", StringComparison.OrdinalIgnoreCase) ||
                        v.DisplayName.Equals(savedVoice ?? "", StringComparison.OrdinalIgnoreCase))
                        ?? tts.AvailableVoices[0];
                }

                // Stores the PaymentNotifier mode constants as keys. A missing setting selects the
                // speech-only mode.
                cmbNotificationMode.ItemsSource = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>(PaymentNotifier.ModeSoundOnly, "Solo sonido"),
                    new KeyValuePair<string, string>(PaymentNotifier.ModeTtsOnly, "Solo voz"),
                    new KeyValuePair<string, string>(PaymentNotifier.ModeTtsAndSound, "Sonido y voz"),
                };
                cmbNotificationMode.DisplayMemberPath = "Value";
                cmbNotificationMode.SelectedValuePath = "Key";
                cmbNotificationMode.SelectedValue = db.GetSetting("notification_mode", PaymentNotifier.ModeTtsOnly);
                // The stored path goes straight into the text box. The combo shows a disabled
                // placeholder until the directory scan below replaces it.
                var savedSound = db.GetSetting("sound_file", "");
                txtSoundFile.Text = savedSound;
                cmbBuiltInSound.ItemsSource = new List<string> { "Sonidos exclusivos de MercaNotify + la Fumi................" };
                cmbBuiltInSound.SelectedIndex = 0;
                cmbBuiltInSound.IsEnabled = false;
                // The directory scan is queued at Background priority, so it runs after the
                // window's higher-priority work instead of inside the load handler.
                // SelectBuiltInSound must follow LoadBuiltInSounds because it searches the list
                // that the scan fills. This lambda runs later, outside the try block, so LoadAll's
                // catch does not cover it.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    LoadBuiltInSounds();
                    SelectBuiltInSound(savedSound);
                }), System.Windows.Threading.DispatcherPriority.Background);

                txtToken.Text = db.GetSetting("mp_token", "");
                chkTotalcoinEnabled.IsChecked = db.GetSetting("totalcoin_enabled", "false")
                    .Equals("true", StringComparison.OrdinalIgnoreCase);
                txtTotalcoinEmail.Text = db.GetSetting("totalcoin_email", "");
                // Only the value "password" (case ignored) turns on app-password mode. The status
                // text then depends first on that mode and otherwise on whether a Totalcoin email
                // is stored.
                var hasAppPassword = db.GetSetting("totalcoin_auth_mode", "oauth")
                    .Equals("password", StringComparison.OrdinalIgnoreCase);
                chkTotalcoinAppPassword.IsChecked = hasAppPassword;
                gridTotalcoinAppPassword.Visibility = hasAppPassword
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                txtTotalcoinStatus.Text = hasAppPassword
                    ? "Contraseña de aplicación configurada. OAuth quedará en espera."
                    : string.IsNullOrWhiteSpace(txtTotalcoinEmail.Text)
                        ? "Cuenta Totalcoin no conectada."
                        : "Cuenta conectada. Vuelve a presionar el botón solo si deseas renovar la sesión.";

                // The stored list is split on commas, empty pieces are dropped, and entries are
                // trimmed and compared case-insensitively. For example, "transfer, QR,,card" gives
                // {transfer, QR, card}, which checks the transfer, QR and card boxes and leaves
                // PVS unchecked.
                var channels = new HashSet<string>(
                    db.GetSetting("channels_enabled", "transfer,qr,card,pvs")
                        .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(s => s.Trim()),
                    StringComparer.OrdinalIgnoreCase);

                chkTransfer.IsChecked = channels.Contains("transfer");
                chkQr.IsChecked = channels.Contains("qr");
                chkCard.IsChecked = channels.Contains("card");
                chkPvs.IsChecked = channels.Contains("pvs");
                // Size and font texts are shown exactly as stored. Range checks happen only in
                // SaveSettings.
                txtWidth.Text = db.GetSetting("win_width", "320");
                txtHeight.Text = db.GetSetting("win_height", "135");
                txtFontSize.Text = db.GetSetting("font_size", "14");
                // Like the constructor, a malformed stored value falls back to fully opaque.
                var opacity = double.TryParse(db.GetSetting("window_opacity", "1.0"), System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out double storedOpacity) ? storedOpacity : 1.0;
                // This assignment raises OpacityChanged, but settingsLoaded is still false here,
                // so no preview is sent.
                sldOpacity.Value = opacity;
                LoadPetCharacters();

                txtPopupSeconds.Text = db.GetSetting("popup_seconds", "4.2");

                var savedManifestUrl = db.GetSetting("update_manifest_url", "");
                // An empty stored URL shows UpdateChecker.DefaultManifestUrl, so the next save
                // writes that default explicitly.
                txtUpdateManifestUrl.Text = string.IsNullOrWhiteSpace(savedManifestUrl)
                    ? UpdateChecker.DefaultManifestUrl
                    : savedManifestUrl;

                chkPvsEnabled.IsChecked = db.GetSetting("pvs_enabled", "false")
                    .Equals("true", StringComparison.OrdinalIgnoreCase);
                txtPvsActivityUrl.Text = db.GetSetting("pvs_activity_url", "");
                cmbPvsHttpMethod.ItemsSource = new List<string> { "GET", "POST" };
                // Anything other than "POST" (case ignored) shows "GET", so the combo always
                // selects one of its two items.
                cmbPvsHttpMethod.SelectedItem = db.GetSetting("pvs_http_method", "GET")
                    .Equals("POST", StringComparison.OrdinalIgnoreCase) ? "POST" : "GET";
                txtPvsHeadersJson.Text = db.GetSetting("pvs_headers_json", "[]");
                txtPvsBodyJson.Text = db.GetSetting("pvs_body_json", "");
                // Kept as free text and saved trimmed, without parsing.
                txtPvsSuccessStatuses.Text = db.GetSetting("pvs_success_statuses", "1, 2");

                lblStatus.Text = "";
                // Set last, so opacity previews begin only after every control holds its stored
                // value.
                settingsLoaded = true;
            }
            catch (Exception) { }
        }

        // =========================================================
        //  COLORES
        // =========================================================

        private void PickBgColor(object sender, RoutedEventArgs e)
        {
            // The picked colour is held only in pendingBgColor until a save, as six hex digits.
            // For example R=13, G=1, B=32 gives "#0D0120". Cancelling keeps the previous pending
            // value.
            var dlg = new System.Windows.Forms.ColorDialog();
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                var c = dlg.Color;
                pendingBgColor = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
                lblStatus.Text = $"Color fondo elegido (guarde para aplicar)";
                lblStatus.Foreground = System.Windows.Media.Brushes.Orange;
            }
        }

        private void PickTextColor(object sender, RoutedEventArgs e)
        {
            // Same flow as PickBgColor, but the result goes to pendingTextColor.
            var dlg = new System.Windows.Forms.ColorDialog();
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                var c = dlg.Color;
                pendingTextColor = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
                lblStatus.Text = $"Color texto elegido (guarde para aplicar)";
                lblStatus.Foreground = System.Windows.Media.Brushes.Orange;
            }
        }

        // =========================================================
        //  TEST TOKEN
        // =========================================================
        private async void TestToken(object sender, RoutedEventArgs e)
        {
            // The button stays disabled while the request is awaited, so it cannot be started
            // twice. The finally block enables it again even if TestTokenViaAPI throws.
            btnTestMercado.IsEnabled = false;

            try
            {
                await TestTokenViaAPI();
            }
            finally
            {
                btnTestMercado.IsEnabled = true;
            }
        }

        private async void ConnectTotalcoin(object sender, RoutedEventArgs e)
        {
            // The flag and the disabled button together stop a second authorization from starting
            // while the first one is still being awaited.
            if (isAuthorizing) return;
            isAuthorizing = true;
            btnGoogleConnect.IsEnabled = false;
            txtTotalcoinStatus.Text = "Abriendo Google...";

            try
            {
                // A new provider is built from db for each attempt. CancellationToken.None is
                // passed, so the cancel branch below is reached only if the provider itself throws
                // OperationCanceledException.
                var totalcoinGmail = new GoogleOAuthGmailAuthProvider(db);
                var session = await totalcoinGmail.AuthorizeAsync(System.Threading.CancellationToken.None);
                // The connection is written to the store here, not at save time, so it persists
                // even if the window is then closed without saving. The controls are set to match
                // so that a later save writes the same values.
                db.SaveSettings(new Dictionary<string, string>
                {
                    ["totalcoin_auth_mode"] = "oauth",
                    ["totalcoin_email"] = session.Email ?? "",
                    ["totalcoin_enabled"] = "true",
                    ["totalcoin_status"] = "connected"
                });
                chkTotalcoinAppPassword.IsChecked = false;
                gridTotalcoinAppPassword.Visibility = Visibility.Collapsed;
                chkTotalcoinEnabled.IsChecked = true;
                txtTotalcoinEmail.Text = session.Email ?? "";
                txtTotalcoinStatus.Text = "Cuenta de Google conectada";
                lblStatus.Text = "Cuenta de Totalcoin conectada y monitoreo activado.";
                lblStatus.Foreground = System.Windows.Media.Brushes.Green;
                SettingsSaved?.Invoke();
            }
            catch (OperationCanceledException)
            {
                txtTotalcoinStatus.Text = "Conexión cancelada";
                lblStatus.Text = "Conexión de Totalcoin cancelada.";
                lblStatus.Foreground = System.Windows.Media.Brushes.Orange;
            }
            catch (Exception ex)
            {
                txtTotalcoinStatus.Text = "No conectada";
                lblStatus.Text = ex.Message;
                lblStatus.Foreground = System.Windows.Media.Brushes.Red;
            }
            finally
            {
                isAuthorizing = false;
                btnGoogleConnect.IsEnabled = true;
            }
        }

        private async void DisconnectTotalcoin(object sender, RoutedEventArgs e)
        {
            btnGoogleDisconnect.IsEnabled = false;
            try
            {
                // The provider disconnects first. If it throws, the callback does not run and the
                // stored settings are left as they were.
                var totalcoinGmail = new GoogleOAuthGmailAuthProvider(db);
                await totalcoinGmail.DisconnectAsync(System.Threading.CancellationToken.None);

                disableTotalcoin?.Invoke();
                // The stored totalcoin_email is not removed here. The text box is cleared instead,
                // so the next save writes an empty email.
                db.SaveSettings(new Dictionary<string, string>
                {
                    ["totalcoin_enabled"] = "false",
                    ["totalcoin_auth_mode"] = "oauth",
                    ["totalcoin_status"] = "disconnected"
                });
                chkTotalcoinEnabled.IsChecked = false;
                txtTotalcoinEmail.Text = "";
                txtTotalcoinStatus.Text = "Cuenta Totalcoin no conectada.";
                lblStatus.Text = "Cuenta de Totalcoin desconectada.";
                lblStatus.Foreground = System.Windows.Media.Brushes.Green;
                SettingsSaved?.Invoke();
            }
            catch (Exception ex)
            {
                lblStatus.Text = "No se pudo desconectar: " + ex.Message;
                lblStatus.Foreground = System.Windows.Media.Brushes.Red;
            }
            finally
            {
                btnGoogleDisconnect.IsEnabled = true;
            }
        }

        private void TotalcoinAppPasswordChanged(object sender, RoutedEventArgs e)
        {
            // Changes only visibility and status text. The auth mode reaches the store at save
            // time as "password" or "oauth".
            var useAppPassword = chkTotalcoinAppPassword.IsChecked == true;
            gridTotalcoinAppPassword.Visibility = useAppPassword ? Visibility.Visible : Visibility.Collapsed;
            txtTotalcoinStatus.Text = useAppPassword
                ? "Contraseña de aplicación configurada. OAuth quedará en espera."
                : "Cuenta Totalcoin no conectada.";
        }

        private async void TestTotalcoinEmail(object sender, RoutedEventArgs e)
        {
            btnTestTotalcoin.IsEnabled = false;
            try
            {
                // The provider gets db and a callback that does nothing, and the using statement
                // disposes it when the test ends.
                using var totalcoin = new TotalcoinEmailProvider(db, _ => { });
                var result = await totalcoin.TestConnectionAsync();
                lblStatus.Text = result.Message;
                lblStatus.Foreground = result.Success ? System.Windows.Media.Brushes.Green : System.Windows.Media.Brushes.Red;
            }
            finally
            {
                btnTestTotalcoin.IsEnabled = true;
            }
        }

        private async Task TestTokenViaAPI()
        {
            // An empty trimmed token returns before any fetcher is created, so no request is sent.
            string token = txtToken.Text.Trim();
            if (string.IsNullOrEmpty(token))
            {
                lblStatus.Text = "⚠ Ingrese un token primero";
                lblStatus.Foreground = System.Windows.Media.Brushes.Red;
                return;
            }

            lblStatus.Text = "⏳ Probando token...";
            lblStatus.Foreground = System.Windows.Media.Brushes.Orange;

            var fetcher = new MercadoPagoFetcher(token);
            var (success, result, error) = await fetcher.TestTokenAsync();

            if (success)
            {
                // The name is looked up under the PaymentFields.NickName key, then under the
                // literal "nickname". If neither gives a value, "válido" is shown.
                string nick = result[PaymentFields.NickName]?.ToString()
                          ?? result["nickname"]?.ToString()
                          ?? "válido";
                lblStatus.Text = $"✅ Token OK — {nick}";
                lblStatus.Foreground = System.Windows.Media.Brushes.Green;
            }
            else
            {
                lblStatus.Text = $"❌ Token inválido: {error}";
                lblStatus.Foreground = System.Windows.Media.Brushes.Red;
            }
        }

        // =========================================================
        //  TEST VOZ
        // =========================================================
        private void TestVoice(object sender, RoutedEventArgs e)
        {
            // The as cast gives null when no voice is selected, which takes the warning branch.
            VoiceOption selected = cmbVoice.SelectedItem as VoiceOption;
            if (selected == null || tts == null)
            {
                lblStatus.Text = "⚠ Seleccione una voz primero";
                lblStatus.Foreground = System.Windows.Media.Brushes.OrangeRed;
                return;
            }

            // Changes voice and language on the live engine to speak a fixed sample amount.
            // OnClosed puts both back unless a save happens first.
            tts.SetVoice(selected.Id);
            tts.Language = cmbLanguage.SelectedValue?.ToString() ?? "es-AR";
            tts.SayAmount(12345.50m);

            // Voices with IsSpeakableBySapi false get a "(vista previa)" suffix in the status
            // text.
            lblStatus.Text = "🔊 Probando: " + selected.DisplayName +
                (selected.IsSpeakableBySapi ? "" : " (vista previa)");
            lblStatus.Foreground = System.Windows.Media.Brushes.Green;
        }

        // =========================================================
        //  TEST PROPINA / ACTIVIDAD PVS
        // =========================================================
        /// <summary>
        /// Importa desde el portapapeles una llamada curl y completa con ella los datos de PVS.
        /// </summary>
        private void ImportCurlClipboard(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!Clipboard.ContainsText())
                {
                    lblStatus.Text = "⚠ El portapapeles no contiene un curl.";
                    lblStatus.Foreground = System.Windows.Media.Brushes.Red;
                    return;
                }

                // Any parse exception goes to the catch below and is shown with its message. The
                // fields are filled only after parsing succeeds.
                var imported = PvsCurlImporter.Parse(Clipboard.GetText());
                txtPvsActivityUrl.Text = imported.ActivityUrl;
                cmbPvsHttpMethod.SelectedItem = imported.HttpMethod;
                txtPvsHeadersJson.Text = imported.HeadersJson;
                txtPvsBodyJson.Text = imported.BodyJson;
                // Both the PVS monitoring flag and the PVS channel checkbox are turned on, but
                // nothing is stored until a save.
                chkPvsEnabled.IsChecked = true;
                chkPvs.IsChecked = true;

                // The success message tells the user whether the imported session states an expiry
                // time.
                lblStatus.Text = imported.Session?.ExpiresAtLocal != null
                    ? "✅ curl importado. Sesión: " + imported.Session.FormatForUser() + "."
                    : "✅ curl importado. Falta indicar duración/expiración en el JSON.";
                lblStatus.Foreground = System.Windows.Media.Brushes.Green;
            }
            catch (Exception ex)
            {
                lblStatus.Text = "⚠ No pude importar ese curl: " + ex.Message;
                lblStatus.Foreground = System.Windows.Media.Brushes.Red;
            }
        }

        private async void TestPvsActivity(object sender, RoutedEventArgs e)
        {
            btnTestPvs.IsEnabled = false;
            try
            {
                // Works on the current field values, so unsaved imports can be tested.
                var activityUrl = txtPvsActivityUrl.Text.Trim();
                if (string.IsNullOrEmpty(activityUrl))
                {
                    lblStatus.Text = "⚠ Primero copiá el curl navy en Copilot y tocá Importar curl.";
                    lblStatus.Foreground = System.Windows.Media.Brushes.Red;
                    return;
                }

                lblStatus.Text = "⏳ Probando acceso de propinas…";
                lblStatus.Foreground = System.Windows.Media.Brushes.Orange;

                var method = cmbPvsHttpMethod.SelectedItem?.ToString() ?? "GET";
                var headersJson = txtPvsHeadersJson.Text.Trim();
                var bodyJson = txtPvsBodyJson.Text.Trim();
                var fetcher = new PvsActivityFetcher(activityUrl, method, headersJson, bodyJson);
                // Today's date is used as both the start and end bounds.
                var (success, payments, error) = await fetcher.FetchRecentAsync(DateTime.Today, DateTime.Today, 10);
                // The session summary comes from the header text and is shown whether or not the
                // fetch succeeded.
                var session = PvsCurlImporter.InspectSession(txtPvsHeadersJson.Text.Trim()).FormatForUser();

                lblStatus.Text = success
                    ? $"✅ PVS respondió: {payments.Count} propina(s), pagina 1. Sesión: {session}."
                    : $"❌ PVS no leyó o no pudo consultar: {error}. Sesión: {session}";
                lblStatus.Foreground = success ? System.Windows.Media.Brushes.Green : System.Windows.Media.Brushes.Red;
            }
            finally
            {
                btnTestPvs.IsEnabled = true;
            }
        }

        // =========================================================
        //  TOGGLE OPACIDAD
        // =========================================================
        private void OpacityChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!settingsLoaded) return;
            // Only the preview is clamped; SaveSettings stores the raw slider value. For example,
            // 0.3 is sent as 0.5 and 1.2 as 1.0.
            OpacityPreviewChanged?.Invoke(Math.Max(0.5, Math.Min(1.0, e.NewValue)));
        }

        // =========================================================
        //  GUARDAR
        // =========================================================
        private void SaveSettings(object sender, RoutedEventArgs e)
        {
            // All values are gathered into one dictionary and written with a single
            // db.SaveSettings call, so a throw before that call writes nothing.
            try
            {
                var values = new Dictionary<string, string>
                {
                    ["mp_token"] = txtToken.Text.Trim(),
                    ["notification_mode"] = cmbNotificationMode.SelectedValue?.ToString() ?? PaymentNotifier.ModeTtsOnly,
                    ["sound_file"] = txtSoundFile.Text.Trim(),
                    ["update_manifest_url"] = txtUpdateManifestUrl.Text.Trim(),
                    ["totalcoin_enabled"] = chkTotalcoinEnabled.IsChecked == true ? "true" : "false",
                    ["totalcoin_email"] = txtTotalcoinEmail.Text.Trim(),
                    ["totalcoin_auth_mode"] = chkTotalcoinAppPassword.IsChecked == true ? "password" : "oauth"
                };

                // A blank password box leaves the stored app password untouched. A non-blank one
                // is stored after passing through DpapiCredentialStore.Protect.
                if (!string.IsNullOrWhiteSpace(txtTotalcoinPassword.Password))
                {
                    values["totalcoin_app_password"] = new DpapiCredentialStore().Protect(txtTotalcoinPassword.Password);
                }

                string? savedVoice = null;
                // The key is written only when a voice is selected. The VoiceOption Id is
                // preferred, and any other item type is stored as its ToString().
                if (cmbVoice.SelectedItem != null)
                {
                    savedVoice = (cmbVoice.SelectedItem as VoiceOption)?.Id ?? cmbVoice.SelectedItem.ToString();
                    values["voice"] = savedVoice;
                }

                values["language"] = cmbLanguage.SelectedValue?.ToString() ?? "es-AR";

                // If no channel is checked, an empty string is stored.
                var enabledChannels = new List<string>();
                if (chkTransfer.IsChecked == true) enabledChannels.Add(PaymentChannels.Transfer);
                if (chkQr.IsChecked == true) enabledChannels.Add(PaymentChannels.Qr);
                if (chkCard.IsChecked == true) enabledChannels.Add(PaymentChannels.Card);
                if (chkPvs.IsChecked == true) enabledChannels.Add(PaymentChannels.Pvs);
                values["channels_enabled"] = string.Join(",", enabledChannels);

                // A value that is out of range or cannot be parsed is replaced by the default, not
                // clamped. For example, "640" is kept, "900" becomes 320 and "abc" becomes 320.
                // The height rule is 80–400 with a default of 135.
                var width = 320;
                var widthText = txtWidth.Text;
                if (int.TryParse(widthText, out var parsedWidth) && parsedWidth >= 200 && parsedWidth <= 800)
                    width = parsedWidth;
                var height = 135;
                var heightText = txtHeight.Text;
                if (int.TryParse(heightText, out var parsedHeight) && parsedHeight >= 80 && parsedHeight <= 400)
                    height = parsedHeight;

                values["win_width"] = width.ToString();
                values["win_height"] = height.ToString();
                // Parsed with invariant culture and kept only within 8–50. For example, "16.5" is
                // kept and "60" becomes 14.
                var fontSize = 14.0;
                var fontSizeText = txtFontSize.Text;
                if (double.TryParse(fontSizeText, System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out var parsedFontSize) &&
                    parsedFontSize >= 8 && parsedFontSize <= 50)
                    fontSize = parsedFontSize;
                values["font_size"] = fontSize.ToString(System.Globalization.CultureInfo.InvariantCulture);
                values["window_opacity"] = sldOpacity.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                values["bg_color"] = pendingBgColor;
                values["text_color"] = pendingTextColor;
                // Choosing PetCharacters.None stores pet_enabled as "false" along with the
                // character. pet_skin is always written as PetSkins.Original.
                var selectedPetCharacter = cmbPetCharacter.SelectedValue?.ToString()
                    ?? PetCharacters.Duck;
                var petEnabled = !selectedPetCharacter.Equals(PetCharacters.None, StringComparison.OrdinalIgnoreCase);
                values["pet_enabled"] = petEnabled ? "true" : "false";
                values["pet_character"] = selectedPetCharacter;
                values["pet_skin"] = PetSkins.Original;
                values["pvs_enabled"] = chkPvsEnabled.IsChecked == true ? "true" : "false";
                values["pvs_activity_url"] = txtPvsActivityUrl.Text.Trim();
                values["pvs_http_method"] = cmbPvsHttpMethod.SelectedItem?.ToString() ?? "GET";
                values["pvs_headers_json"] = txtPvsHeadersJson.Text.Trim();
                values["pvs_body_json"] = txtPvsBodyJson.Text.Trim();
                values["pvs_success_statuses"] = txtPvsSuccessStatuses.Text.Trim();
                // Derived from the header text just trimmed above, so the stored expiry always
                // matches the stored headers.
                values["pvs_session_expires_at"] = ExtractSessionExpirationForSettings(values["pvs_headers_json"]);
                // Values from 1 to 30 seconds are accepted. Anything else stores 4.2.
                var popupSeconds = 4.2;
                var popupText = txtPopupSeconds.Text;
                if (double.TryParse(popupText, System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out var parsed) &&
                    parsed >= 1 && parsed <= 30)
                    popupSeconds = parsed;
                values["popup_seconds"] = popupSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture);
                db.SaveSettings(values);

                // Set only after the store write returns. OnClosed checks it to decide whether to
                // undo the live previews.
                saved = true;

                // Puts the saved choice on the live engine, which matches what OnClosed will skip
                // restoring.
                if (!string.IsNullOrWhiteSpace(savedVoice))
                    tts?.SetVoice(savedVoice);
                if (tts != null)
                    tts.Language = values["language"];
                lblStatus.Text = "✅ Configuración guardada correctamente";
                lblStatus.Foreground = System.Windows.Media.Brushes.Green;

                SettingsSaved?.Invoke();
            }
            catch (Exception)
            {
                lblStatus.Text = "❌ Error al guardar";
                lblStatus.Foreground = System.Windows.Media.Brushes.Red;
            }
        }

        private void Close(object sender, RoutedEventArgs e)
        {
            // Button handler that calls the parameterless Window.Close, which leads to OnClosed.
            Close();
        }

        /// <summary>
        /// Devuelve la expiración de la sesión en formato ISO 8601, o vacío si no se conoce.
        /// </summary>
        private string ExtractSessionExpirationForSettings(string headersJson)
        {
            // The expiry is written in the round-trip "o" format with invariant culture. If no UTC
            // expiry is known, an empty string is returned.
            var session = PvsCurlImporter.InspectSession(headersJson);
            return session.ExpiresAtUtc != null
                ? session.ExpiresAtUtc.Value.ToString("o", System.Globalization.CultureInfo.InvariantCulture)
                : "";
        }

        private void Minimize(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Dragging is skipped for other mouse buttons and for presses on a title-bar button,
            // so those buttons still receive their clicks.
            if (e.ChangedButton != MouseButton.Left || IsMouseOverButton(e.OriginalSource as DependencyObject))
                return;
            // DragMove runs only when the window is in the Normal state.
            if (WindowState == WindowState.Normal)
                DragMove();
        }

        private bool IsMouseOverButton(DependencyObject? element)
        {
            // Walks up the visual tree from the clicked element. It returns true at the first
            // Button ancestor and false once the root is passed.
            while (element != null)
            {
                if (element is System.Windows.Controls.Button) return true;
                element = System.Windows.Media.VisualTreeHelper.GetParent(element);
            }
            return false;
        }

        private void SelectSoundFile(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Elegir sonido del pago",
                Filter = "Archivos de audio (*.wav;*.mp3;*.mp4;*.m4a;*.aac)|*.wav;*.mp3;*.mp4;*.m4a;*.aac|Todos los archivos|*.*"
            };

            // Opens in the folder of the current sound when there is one, using the fallbacks in
            // GetSoundDirectoryForDialog.
            var initialDirectory = GetSoundDirectoryForDialog();
            if (!string.IsNullOrWhiteSpace(initialDirectory))
                dialog.InitialDirectory = initialDirectory;

            if (dialog.ShowDialog(this) == true)
            {
                txtSoundFile.Text = dialog.FileName;
                // Clears the list selection so the combo does not show a different sound.
                // BuiltInSoundChanged returns early on a null selection, so the chosen path stays
                // in the text box.
                cmbBuiltInSound.SelectedIndex = -1;
                lblStatus.Text = "✅ Sonido elegido. Guardá para aplicar, o pruébalo antes.";
                lblStatus.Foreground = System.Windows.Media.Brushes.Orange;
            }
        }

        private void TestSoundFile(object sender, RoutedEventArgs e)
        {
            var file = txtSoundFile.Text.Trim();
            if (string.IsNullOrWhiteSpace(file))
            {
                lblStatus.Text = "⚠ Elija un archivo de sonido primero";
                lblStatus.Foreground = System.Windows.Media.Brushes.OrangeRed;
                return;
            }

            // Plays the path currently in the text box, which may not be saved yet.
            previewSound.Play(file);
            lblStatus.Text = "🔊 Probando sonido...";
            lblStatus.Foreground = System.Windows.Media.Brushes.Green;
        }

        protected override void OnClosed(EventArgs e)
        {
            // Without a save, the opacity captured at construction is sent again, clamped the same
            // way as live previews.
            if (!saved)
                OpacityPreviewChanged?.Invoke(Math.Max(0.5, Math.Min(1.0, originalOpacity)));
            if (!saved && tts != null)
            {
                // Undoes what TestVoice and LoadAll did to the shared engine.
                tts.SetVoice(originalVoiceId);
                tts.Language = originalLanguage;
            }
            // The preview player is released on every close, saved or not, before the base
            // handling runs.
            previewSound.Dispose();
            base.OnClosed(e);
        }

        private void LoadBuiltInSounds()
        {
            // Cleared first, so a rescan does not keep entries from an earlier scan.
            builtInSounds.Clear();

            foreach (var directory in GetSoundDirectoryCandidates())
            {
                // Candidate folders that do not exist are skipped. Only the top level of each
                // folder is read.
                if (!Directory.Exists(directory)) continue;

                foreach (var file in Directory.GetFiles(directory, "*.*", SearchOption.TopDirectoryOnly))
                {
                    var ext = Path.GetExtension(file);
                    if (!ext.Equals(".wav", StringComparison.OrdinalIgnoreCase) &&
                        !ext.Equals(".mp3", StringComparison.OrdinalIgnoreCase) &&
                        !ext.Equals(".mp4", StringComparison.OrdinalIgnoreCase))
                        continue;

                    // A file path string that appears in both candidates is added only once, case
                    // ignored.
                    if (builtInSounds.Any(s => string.Equals(s.FilePath, file, StringComparison.OrdinalIgnoreCase)))
                        continue;

                    builtInSounds.Add(new BuiltInSound
                    {
                        Name = MakeSoundDisplayName(file),
                        FilePath = file
                    });
                }
            }

            // The list is sorted in place by display name, case ignored, before binding. The same
            // list object is rebound each time.
            builtInSounds.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
            cmbBuiltInSound.ItemsSource = builtInSounds;
            cmbBuiltInSound.DisplayMemberPath = "Name";

            // With no files found, a disabled text placeholder takes the list's place, so
            // BuiltInSoundChanged ignores it.
            if (builtInSounds.Count == 0)
            {
                cmbBuiltInSound.ItemsSource = new List<string> { "No se encontraron sonidos .wav, .mp3, .mp4 o .aac" };
                cmbBuiltInSound.SelectedIndex = 0;
                cmbBuiltInSound.IsEnabled = false;
            }
            else
            {
                cmbBuiltInSound.IsEnabled = true;
            }
        }

        private void LoadPetCharacters()
        {
            cmbPetCharacter.ItemsSource = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>(PetCharacters.None, "Sin personaje"),
                new KeyValuePair<string, string>(PetCharacters.Duck, PetCharacters.DisplayName(PetCharacters.Duck)),
                new KeyValuePair<string, string>(PetCharacters.Lobster, PetCharacters.DisplayName(PetCharacters.Lobster)),
                new KeyValuePair<string, string>(PetCharacters.BroScottish, PetCharacters.DisplayName(PetCharacters.BroScottish)),
                new KeyValuePair<string, string>(PetCharacters.WhiteDog, PetCharacters.DisplayName(PetCharacters.WhiteDog)),
                new KeyValuePair<string, string>(PetCharacters.Husky, PetCharacters.DisplayName(PetCharacters.Husky)),
                new KeyValuePair<string, string>(PetCharacters.Oculita, PetCharacters.DisplayName(PetCharacters.Oculita)),
            };
            cmbPetCharacter.DisplayMemberPath = "Value";
            cmbPetCharacter.SelectedValuePath = "Key";

            // When pet_enabled is not "true", None is selected whatever character is stored.
            var enabled = db.GetSetting("pet_enabled", "true").Equals("true", StringComparison.OrdinalIgnoreCase);
            var savedCharacter = db.GetSetting("pet_character", PetCharacters.Duck);
            // The stored name is matched case-insensitively against each known character. A name
            // that matches none of them falls through to PetCharacters.Oculita.
            cmbPetCharacter.SelectedValue = enabled
                ? (savedCharacter.Equals(PetCharacters.None, StringComparison.OrdinalIgnoreCase)
                    ? PetCharacters.None
                    : savedCharacter.Equals(PetCharacters.Duck, StringComparison.OrdinalIgnoreCase)
                        ? PetCharacters.Duck
                        : savedCharacter.Equals(PetCharacters.Lobster, StringComparison.OrdinalIgnoreCase)
                            ? PetCharacters.Lobster
                            : savedCharacter.Equals(PetCharacters.BroScottish, StringComparison.OrdinalIgnoreCase)
                                ? PetCharacters.BroScottish
                                : savedCharacter.Equals(PetCharacters.WhiteDog, StringComparison.OrdinalIgnoreCase)
                                    ? PetCharacters.WhiteDog
                                    : savedCharacter.Equals(PetCharacters.Husky, StringComparison.OrdinalIgnoreCase)
                                        ? PetCharacters.Husky
                                        : PetCharacters.Oculita)
                : PetCharacters.None;
        }

        private IEnumerable<string> GetSoundDirectoryCandidates()
        {
            // The sound folder under the base directory is tried first, then the same folder two
            // levels up. The order matters because GetSoundDirectoryForDialog takes the first that
            // exists.
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            yield return Path.Combine(baseDir, PaymentSoundPlayer.BuiltInSoundFolder);
            yield return Path.GetFullPath(Path.Combine(baseDir, "..", "..", PaymentSoundPlayer.BuiltInSoundFolder));
        }

        private string GetSoundDirectoryForDialog()
        {
            // The folder of the current sound is preferred when it still exists. Next comes the
            // first existing candidate, and last the base directory.
            var selectedFile = txtSoundFile.Text.Trim();
            if (!string.IsNullOrWhiteSpace(selectedFile))
            {
                var selectedDir = Path.GetDirectoryName(selectedFile);
                if (!string.IsNullOrWhiteSpace(selectedDir) && Directory.Exists(selectedDir))
                    return selectedDir;
            }

            foreach (var directory in GetSoundDirectoryCandidates())
                if (Directory.Exists(directory)) return directory;

            return AppDomain.CurrentDomain.BaseDirectory;
        }

        private void SelectBuiltInSound(string savedSound)
        {
            // Does nothing with no stored sound or an empty scan, which leaves the combo without a
            // selection.
            if (string.IsNullOrWhiteSpace(savedSound) || builtInSounds.Count == 0)
                return;

            // Comparing full paths lets a stored relative path or a differently written path match
            // a scanned file, case ignored.
            var selected = builtInSounds.FirstOrDefault(s =>
                string.Equals(Path.GetFullPath(s.FilePath), Path.GetFullPath(savedSound), StringComparison.OrdinalIgnoreCase));
            if (selected != null)
                cmbBuiltInSound.SelectedItem = selected;
        }

        private void BuiltInSoundChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // The as cast gives null for text placeholders and for a cleared selection, which are
            // then ignored.
            var sound = cmbBuiltInSound.SelectedItem as BuiltInSound;
            if (sound == null) return;
            txtSoundFile.Text = sound.FilePath;
            lblStatus.Text = "✅ Sonido seleccionado de la lista";
            lblStatus.Foreground = System.Windows.Media.Brushes.Green;
        }

        private string MakeSoundDisplayName(string file)
        {
            // Quitamos guiones y guiones bajos del nombre de archivo reemplazándolos por espacios
            // Removemos palabras que son solo números (ruido del nombre de archivo)
            // Tomamos hasta 5 palabras y las unimos con espacios
            // Si el resultado supera 34 caracteres se corta y se agrega "…"
            var name = Path.GetFileNameWithoutExtension(file)
                .Replace("_", " ")
                .Replace("-", " ")
                .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(x => x.Any(c => !char.IsDigit(c)))
                .Take(5)
                .ToArray();

            // Worked example: "pago_recibido-01" becomes the words pago, recibido and 01. The
            // all-digit "01" is dropped, giving "pago recibido". A name made only of digit words,
            // such as "123_456", keeps the raw file name. A 40-character result is cut to 34
            // characters plus the ellipsis.
            var result = name.Length == 0 ? Path.GetFileNameWithoutExtension(file) : string.Join(" ", name);
            if (result.Length > 34)
                result = result.Substring(0, 34) + "…";

            return result;
        }

        /// <summary>
        /// One list entry. Name is shown through DisplayMemberPath, and FilePath is what goes into
        /// the sound text box.
        /// </summary>
        private sealed class BuiltInSound
        {
            public string Name { get; set; }
            public string FilePath { get; set; }
        }

    }
}
