/*
 * Connects the app to Gmail through Google OAuth and turns a stored refresh token into a
 * short-lived access session. AuthorizeAsync runs the browser consent flow. It saves the refresh
 * token encrypted through the credential store and records a hash and a prefix of the client id as
 * a manifest. AuthenticateAsync later checks that manifest against the current client id,
 * exchanges the token at Google's token endpoint and reads the account address from the Gmail
 * profile. DisconnectAsync clears those settings and asks Google to revoke the token, while the
 * error helpers decide whether a failure calls for a new sign-in or points to a bad client
 * configuration.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Requests;
using Google.Apis.Auth.OAuth2.Responses;
using MailKit.Security;
using Newtonsoft.Json;
using System.Configuration;

namespace MercadoPagoNotifyWPF
{
    /// <summary>
    /// Provider Google OAuth para Gmail. A autorização principal é feita pelo navegador do sistema;
    /// a renovação silenciosa usa Refresh Token criptografado via DPAPI.
    /// </summary>
    public sealed class GoogleOAuthGmailAuthProvider : IGmailAuthProvider
    {
        /// <summary>
        /// Full mail scope for IMAP plus email and openid; ImapScope repeats the first entry as a
        /// public constant for callers outside this class.
        /// </summary>
        private static readonly string[] Scopes = { "https://mail.google.com/", "email", "openid" };
        public const string ImapScope = "https://mail.google.com/";
        /// <summary>
        /// One static client is shared by every instance and every request in this class; a request
        /// that runs longer than 30 seconds is cancelled with an exception.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        private readonly DB db;
        private readonly ICredentialStore store;
        private readonly object gate = new object();

        public GoogleOAuthGmailAuthProvider(DB db, ICredentialStore store = null)
        {
            this.db = db;
            // Without an explicit store, tokens are protected with DPAPI.
            this.store = store ?? new DpapiCredentialStore();
        }

        /// <summary>
        /// Silent sign-in needs a refresh token saved by AuthorizeAsync. The manifest check runs
        /// before any network call, so a changed client id fails at once instead of sending a token
        /// issued to a different client.
        /// </summary>
        public async Task<GmailAuthSession> AuthenticateAsync(CancellationToken token)
        {
            string encrypted = db.GetSetting(Const.OAuthRefreshToken, Const.Empty);
            string refresh = store.Unprotect(encrypted);
            if (string.IsNullOrWhiteSpace(refresh))
            {
                throw new InvalidOperationException(Const.OAuthNotConnected);
            }
            AssertManifestMatchesSettings();
            return await RefreshAccessTokenAsync(refresh, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Interactive sign-in. Client id and secret are checked first, so a missing value throws
        /// before any setting is changed.
        /// </summary>
        public async Task<GmailAuthSession> AuthorizeAsync(CancellationToken token)
        {
            string clientId = GetClientId();
            if (string.IsNullOrWhiteSpace(clientId)) throw new InvalidOperationException(Const.OAuthClientIdMissing);
            string clientSecret = GetClientSecret();
            if (string.IsNullOrWhiteSpace(clientSecret)) throw new InvalidOperationException(Const.OAuthClientSecretMissing);
            // Clearing the saved token and manifest before the browser opens means the manifest
            // hash stays empty if consent or the later refresh fails. AuthenticateAsync then
            // refuses to run until an authorization completes.
            ClearManifestSnapshot();
            var secrets = new ClientSecrets
            {
                ClientId = clientId,
                // Desktop não é um cliente público comum: importar credentials.json também
                // recupera o secret. Sem ele Google retorna invalid_request/client_secret missing.
                ClientSecret = clientSecret
            };
            // The broker's own token cache is backed by the database and the same credential
            // store.
            var datastore = new DpapiGoogleTokenStore(db, store);
            var initializer = new GoogleAuthorizationCodeFlow.Initializer
            {
                ClientSecrets = secrets
            };
            UserCredential credential;
            try
            {
                credential = await GoogleWebAuthorizationBroker.AuthorizeAsync(
                    initializer,
                    Scopes,
                    Const.GoogleOAuthUser,
                    true,
                    token,
                    datastore,
                    new SystemBrowserCodeReceiver(new LocalServerCodeReceiver())).ConfigureAwait(false);
            }
            catch (Exception)
            {
                throw;
            }
            // Google may omit a refresh token on re-consent, so the one already stored is used
            // instead; but ClearManifestSnapshot has just cleared that setting, so in practice only
            // the broker's datastore can supply it.
            string refresh = credential.Token?.RefreshToken ?? store.Unprotect(db.GetSetting(Const.OAuthRefreshToken, Const.Empty));
            if (string.IsNullOrWhiteSpace(refresh)) throw new InvalidOperationException(Const.OAuthRefreshTokenMissing);
            // Only a token that Google actually returned overwrites the stored one.
            if (!string.IsNullOrWhiteSpace(credential.Token?.RefreshToken))
            {
                db.SaveSetting(Const.OAuthRefreshToken, store.Protect(credential.Token.RefreshToken));
            }
            // The refresh call proves the new token works and also yields the account address
            // saved below.
            var session = await RefreshAccessTokenAsync(refresh, token).ConfigureAwait(false);
            db.SaveSetting(Const.GmailAuthMode, Const.GmailAuthModeOAuth);
            db.SaveSetting(Const.GmailOAuthEmail, session.Email);
            // The manifest is written last, so it exists only after a fully successful
            // authorization. The hash is what AssertManifestMatchesSettings compares; the mask is
            // a readable prefix of at most 12 characters.
            db.SaveSetting(Const.OAuthManifestClientIdHash, Sha256(clientId));
            db.SaveSetting(Const.OAuthManifestClientIdMask, MaskClientId(clientId));
            // Round-trip ISO 8601 timestamp in UTC.
            db.SaveSetting(Const.OAuthManifestUpdatedAt, DateTime.UtcNow.ToString("o"));
            return session;
        }

        public async Task DisconnectAsync(CancellationToken token)
        {
            string encrypted = db.GetSetting(Const.OAuthRefreshToken, Const.Empty);
            string refresh = store.Unprotect(encrypted);
            // Local settings are cleared before revocation is attempted, so the app ends up
            // disconnected even if Google cannot be reached. Any failure or cancellation of the
            // revoke request is swallowed, and its status code is not checked.
            db.SaveSetting(Const.OAuthRefreshToken, Const.Empty);
            db.SaveSetting(Const.GmailOAuthEmail, Const.Empty);
            db.SaveSetting(Const.OAuthManifestClientIdHash, Const.Empty);
            db.SaveSetting(Const.OAuthManifestClientIdMask, Const.Empty);
            db.SaveSetting(Const.OAuthManifestUpdatedAt, Const.Empty);
            if (string.IsNullOrWhiteSpace(refresh))
            {
                return;
            }
            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Post, "https://oauth2.googleapis.com/revoke"))
                {
                    request.Content = new FormUrlEncodedContent(new[] { new KeyValuePair<string, string>("token", refresh) });
                    await Http.SendAsync(request, token).ConfigureAwait(false);
                }
            }
            catch { }
        }

        /// <summary>
        /// Exchanges a refresh token for an access token with a form-encoded refresh_token grant. A
        /// non-success response becomes a GoogleOAuthFailureException carrying Google's error code,
        /// which IsAuthenticationRequired and IsConfigurationError inspect. The access token is
        /// only returned in the session, never stored, so each AuthenticateAsync call performs a
        /// fresh exchange.
        /// </summary>
        private async Task<GmailAuthSession> RefreshAccessTokenAsync(string refreshToken, CancellationToken token)
        {
            string clientId = GetClientId();
            if (string.IsNullOrWhiteSpace(clientId)) throw new InvalidOperationException(Const.OAuthClientIdMissing);
            string clientSecret = GetClientSecret();
            if (string.IsNullOrWhiteSpace(clientSecret)) throw new InvalidOperationException(Const.OAuthClientSecretMissingOnRefresh);
            using (var form = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string,string>("client_id", clientId),
                new KeyValuePair<string,string>("client_secret", clientSecret),
                new KeyValuePair<string,string>("grant_type", "refresh_token"),
                new KeyValuePair<string,string>("refresh_token", refreshToken)
            }))
            using (var response = await Http.PostAsync("https://oauth2.googleapis.com/token", form, token).ConfigureAwait(false))
            {
                // The body is read before the status check because error responses carry the JSON
                // that GetOAuthFailure parses.
                string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    var failure = GetOAuthFailure(json);
                    throw new GoogleOAuthFailureException(failure.Item1, failure.Item2);
                }
                var tokenResponse = JsonConvert.DeserializeObject<TokenResponse>(json);
                if (tokenResponse == null || string.IsNullOrWhiteSpace(tokenResponse.AccessToken))
                    throw new InvalidOperationException(Const.OAuthAccessTokenInvalid);
                string email = await GetUserEmailAsync(tokenResponse.AccessToken, token).ConfigureAwait(false);
                return new GmailAuthSession { Email = email, AccessToken = tokenResponse.AccessToken, Mode = GmailAuthMode.OAuth };
            }
        }

        /// <summary>
        /// Asks the Gmail profile endpoint which account owns the access token.
        /// </summary>
        private async Task<string> GetUserEmailAsync(string accessToken, CancellationToken token)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, "https://gmail.googleapis.com/gmail/v1/users/me/profile"))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                using (var response = await Http.SendAsync(request, token).ConfigureAwait(false))
                {
                    string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        // A rejected profile call is reported with the access-denied code, which
                        // IsReconnectError treats as needing a new sign-in.
                        throw new GoogleOAuthFailureException(Const.GoogleOAuthErrorAccessDenied, Const.OAuthProfileRequestFailed);
                    }
                    var obj = JsonConvert.DeserializeObject<System.Collections.Generic.Dictionary<string, object>>(json);
                    // A null value in the address field gives an empty address.
                    return obj[Const.GoogleJsonEmailAddress]?.ToString() ?? Const.Empty;
                }
            }
        }

        /// <summary>
        /// The app configuration file wins over the database. A key missing from AppSettings yields
        /// null and falls through to the saved setting. A key present with an empty value does not
        /// fall through, and callers then reject it as missing.
        /// </summary>
        private string GetClientId()
        {
            return ConfigurationManager.AppSettings[Const.GmailClientIdAppSetting] ?? db.GetSetting(Const.GmailClientIdSetting, Const.Empty);
        }

        private string GetClientSecret()
        {
            return ConfigurationManager.AppSettings[Const.GmailClientSecretAppSetting] ?? db.GetSetting(Const.GmailClientSecretSetting, Const.Empty);
        }

        /// <summary>
        /// Passes the authorization URL and redirect URI straight to the wrapped receiver, here a
        /// LocalServerCodeReceiver that listens on a local loopback address for the browser's
        /// callback.
        /// </summary>
        private sealed class SystemBrowserCodeReceiver : ICodeReceiver
        {
            private readonly ICodeReceiver inner;
            public SystemBrowserCodeReceiver(ICodeReceiver inner)
            {
                this.inner = inner;
            }
            public string RedirectUri => inner.RedirectUri;
            public async Task<AuthorizationCodeResponseUrl> ReceiveCodeAsync(AuthorizationCodeRequestUrl url, CancellationToken token)
            {
                // Mantém o fluxo system browser + callback IP loopback.
                return await inner.ReceiveCodeAsync(url, token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Throws when no manifest hash is stored or when it differs from the hash of the current
        /// client id, for example after the client id in the config file is changed. The comparison
        /// ignores case, although Sha256 already emits lowercase.
        /// </summary>
        private void AssertManifestMatchesSettings()
        {
            string clientId = GetClientId();
            string expected = Sha256(clientId);
            string storedHash = db.GetSetting(Const.OAuthManifestClientIdHash, Const.Empty);
            if (string.IsNullOrWhiteSpace(storedHash) || !storedHash.Equals(expected, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(Const.OAuthManifestChangedRequiresDisconnect);
            }
        }

        private void ClearManifestSnapshot()
        {
            db.SaveSettings(new System.Collections.Generic.Dictionary<string, string>
            {
                { Const.OAuthRefreshToken, Const.Empty },
                { Const.OAuthManifestClientIdHash, Const.Empty },
                { Const.OAuthManifestClientIdMask, Const.Empty },
                { Const.OAuthManifestUpdatedAt, Const.Empty }
            });
        }

        /// <summary>
        /// Returns the digest as 64 lowercase hex characters: BitConverter gives pairs joined by
        /// dashes, such as AB-CD, the dashes are removed and the text is lowered. A null value
        /// hashes like the empty string.
        /// </summary>
        private static string Sha256(string value)
        {
            using (var sha = SHA256.Create())
            {
                byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? Const.Empty));
                return BitConverter.ToString(bytes).Replace(Const.DashSeparator, Const.Empty).ToLowerInvariant();
            }
        }

        /// <summary>
        /// Keeps at most the first 12 characters: a 72-character id gives its first 12, while a
        /// 5-character id is returned whole.
        /// </summary>
        private string MaskClientId(string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Substring(0, Math.Min(12, value.Length));
            }
            return Const.Empty;
        }

        /// <summary>
        /// Reads the error code and description fields named by the constants from a token-endpoint
        /// error body. A missing field falls back to a generic constant. A body that is not a JSON
        /// object, such as an HTML page, or one that deserializes to null, lands in the catch and
        /// gets the generic pair.
        /// </summary>
        private Tuple<string, string> GetOAuthFailure(string json)
        {
            try
            {
                var obj = JsonConvert.DeserializeObject<System.Collections.Generic.Dictionary<string, object>>(json ?? Const.EmptyJson);
                string error = obj.ContainsKey(Const.OAuthErrorField) ? obj[Const.OAuthErrorField]?.ToString() : Const.OAuthError;
                string description = obj.ContainsKey(Const.OAuthErrorDescriptionField) ? obj[Const.OAuthErrorDescriptionField]?.ToString() : Const.OAuthAuthenticationFailed;
                return Tuple.Create(error, description);
            }
            catch
            {
                return Tuple.Create(Const.OAuthError, Const.OAuthAuthenticationFailed);
            }
        }


        /// <summary>
        /// True only for the invalid-client and unauthorized-client codes, whether they come from
        /// this class's own exception or from the Google library's TokenResponseException. Any
        /// other exception type returns false.
        /// </summary>
        public static bool IsConfigurationError(Exception error)
        {
            var oauth = error as GoogleOAuthFailureException;
            if (oauth != null)
            {
                return string.Equals(oauth.ErrorCode, Const.GoogleOAuthErrorInvalidClient, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(oauth.ErrorCode, Const.GoogleOAuthErrorUnauthorizedClient, StringComparison.OrdinalIgnoreCase);
            }
            var token = error as TokenResponseException;
            return token != null && token.Error != null
                && (string.Equals(token.Error.Error, Const.GoogleOAuthErrorInvalidClient, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(token.Error.Error, Const.GoogleOAuthErrorUnauthorizedClient, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A null exception or error object gives an empty code, which matches no reconnect case.
        /// </summary>
        private static string GetErrorCode(TokenResponseException oauth)
        {
            return oauth?.Error?.Error ?? Const.Empty;
        }

        /// <summary>
        /// Codes that a new consent can cure. Insufficient scope is matched case-insensitively as a
        /// substring anywhere in the code, and a null code is treated as empty.
        /// </summary>
        private static bool IsReconnectError(string error)
        {
            return string.Equals(error, Const.GoogleOAuthErrorInvalidGrant, StringComparison.OrdinalIgnoreCase)
                || string.Equals(error, Const.GoogleOAuthErrorAccessDenied, StringComparison.OrdinalIgnoreCase)
                || string.Equals(error, Const.GoogleOAuthErrorUnauthorizedClient, StringComparison.OrdinalIgnoreCase)
                || string.Equals(error, Const.GoogleOAuthErrorInvalidClient, StringComparison.OrdinalIgnoreCase)
                || (error ?? Const.Empty).IndexOf(Const.OAuthInsufficientScopeText, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Known OAuth exceptions are judged by their code. Anything else is judged by searching
        /// its full ToString text, which includes inner exceptions and the stack trace, for the
        /// unauthorized marker, or by being a MailKit AuthenticationException, which MailKit throws
        /// when a mail server rejects authentication.
        /// </summary>
        public bool IsAuthenticationRequired(Exception error)
        {
            var oauth = error as GoogleOAuthFailureException;
            if (oauth != null) return IsReconnectError(oauth.ErrorCode);
            var token = error as TokenResponseException;
            if (token != null) return IsReconnectError(GetErrorCode(token));
            string text = error?.ToString() ?? Const.Empty;
            return text.IndexOf(Const.OAuthUnauthorizedText, StringComparison.OrdinalIgnoreCase) >= 0
                || error is AuthenticationException;
        }
    }
}
