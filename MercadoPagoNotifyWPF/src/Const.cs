/*
 * Holds the string constants the Gmail OAuth code works from: keys it reads and writes in the
 * settings table, the OAuth error codes and JSON field names it matches in Google answers, and the
 * texts it shows the user. Two keys are taken from DB instead of being spelled out, so both
 * classes address the same settings rows.
 */
namespace MercadoPagoNotifyWPF
{
    /// <summary>
    /// Setting keys, Google error codes and user messages of GoogleOAuthGmailAuthProvider.
    /// </summary>
    internal static class Const
    {
        public const string Empty = "";
        public const string EmptyJson = "{}";
        public const string DashSeparator = "-";

        // Settings: the refresh token is the one DpapiGoogleTokenStore writes.
        public const string OAuthRefreshToken = DB.GmailTokenProtected;
        public const string OAuthManifestClientIdHash = "gmail_oauth_client_id_hash";
        public const string OAuthManifestClientIdMask = "gmail_oauth_client_id_mask";
        public const string OAuthManifestUpdatedAt = "gmail_oauth_updated_at";
        /// <summary>
        /// The key keeps its totalcoin prefix because it is the same setting
        /// Poller.TotalcoinSettings reads, with "oauth" as its default. That default equals
        /// GmailAuthModeOAuth, so a store without this row counts as OAuth mode there.
        /// </summary>
        public const string GmailAuthMode = "totalcoin_auth_mode";
        public const string GmailAuthModeOAuth = "oauth";
        /// <summary>
        /// Same row as DB.GmailUserEmail, which Poller also folds into its Totalcoin settings
        /// string.
        /// </summary>
        public const string GmailOAuthEmail = DB.GmailUserEmail;
        /// <summary>
        /// Client id and secret have two homes: these keys in the settings table and the
        /// appSettings keys below. Their spellings differ, so a value saved under one name is not
        /// found under the other.
        /// </summary>
        public const string GmailClientIdSetting = "gmail_client_id";
        public const string GmailClientSecretSetting = "gmail_client_secret";

        // appSettings keys of the app's .config file.
        public const string GmailClientIdAppSetting = "GmailClientId";
        public const string GmailClientSecretAppSetting = "GmailClientSecret";

        public const string GoogleOAuthUser = "user";
        public const string GoogleJsonEmailAddress = "emailAddress";
        /// <summary>
        /// Standard OAuth 2.0 error codes, as they come in the field that OAuthErrorField names.
        /// OAuthErrorDescriptionField names the field holding the matching readable text.
        /// </summary>
        public const string GoogleOAuthErrorInvalidGrant = "invalid_grant";
        public const string GoogleOAuthErrorAccessDenied = "access_denied";
        public const string GoogleOAuthErrorInvalidClient = "invalid_client";
        public const string GoogleOAuthErrorUnauthorizedClient = "unauthorized_client";
        public const string OAuthErrorField = "error";
        public const string OAuthErrorDescriptionField = "error_description";
        public const string OAuthError = "oauth_error";
        public const string OAuthInsufficientScopeText = "insufficient";
        public const string OAuthUnauthorizedText = "unauthorized";

        /// <summary>
        /// Messages for the user, written in Spanish with the same vos forms as Poller's PVS
        /// warning. Editing one changes what the user reads.
        /// </summary>
        public const string OAuthAuthenticationFailed = "La autenticación con Google falló.";
        public const string OAuthNotConnected = "La cuenta de Gmail no está conectada.";
        public const string OAuthClientIdMissing = "Falta el Client ID de Google.";
        public const string OAuthClientSecretMissing = "Falta el Client Secret de Google.";
        public const string OAuthClientSecretMissingOnRefresh = "Falta el Client Secret de Google para renovar la sesión.";
        public const string OAuthRefreshTokenMissing = "Google no devolvió un token de renovación. Volvé a conectar la cuenta.";
        public const string OAuthAccessTokenInvalid = "Google no devolvió un token de acceso válido.";
        public const string OAuthProfileRequestFailed = "No se pudo leer el perfil de Gmail.";
        public const string OAuthManifestChangedRequiresDisconnect = "El Client ID de Google cambió. Desconectá y volvé a conectar la cuenta.";
    }
}
