/*
 * Supplies Gmail credentials in two ways. AppPasswordGmailAuthProvider reads the stored email and
 * a DPAPI-protected app password from DB settings and returns them as a session.
 * DpapiGoogleTokenStore lets the Google API library keep its OAuth refresh token in one protected
 * DB setting. Both use DpapiCredentialStore unless another ICredentialStore is passed in.
 * GoogleOAuthFailureException carries the error code and description of a failed OAuth exchange.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MercadoPagoNotifyWPF
{
    public sealed class GmailAuthSession
    {
        public string Email { get; set; }
        public string AccessToken { get; set; }
        public GmailAuthMode Mode { get; set; }
    }

    public sealed class GoogleOAuthFailureException : Exception
    {
        public string ErrorCode { get; private set; }
        public string ErrorDescription { get; private set; }

        /// <summary>
        /// A null code becomes "unknown" and a null description becomes empty, in both the message
        /// and the properties.
        /// </summary>
        public GoogleOAuthFailureException(string errorCode, string errorDescription)
            : base("Google OAuth failed: " + (errorCode ?? "unknown") + " - " + (errorDescription ?? ""))
        {
            ErrorCode = errorCode ?? "unknown";
            ErrorDescription = errorDescription ?? "";
        }
    }

    public sealed class AppPasswordGmailAuthProvider : IGmailAuthProvider
    {
        private readonly DB db;
        private readonly ICredentialStore store;

        public AppPasswordGmailAuthProvider(DB db, ICredentialStore store = null)
        {
            this.db = db;
            this.store = store ?? new DpapiCredentialStore();
        }

        public Task<GmailAuthSession> AuthenticateAsync(CancellationToken token)
        {
            string email = db.GetSetting(DB.GmailUserEmail, "").Trim();
            string appPassword = store.Unprotect(db.GetSetting(DB.GmailAppPasswordProtected, ""));
            // A password that fails to decrypt comes back empty from Unprotect, so it is treated
            // the same as having no linked account.
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(appPassword))
                throw new InvalidOperationException("No hay una cuenta vinculada.");

            // Mode marks that AccessToken holds the app password rather than an OAuth token.
            return Task.FromResult(new GmailAuthSession
            {
                Email = email,
                AccessToken = appPassword,
                Mode = GmailAuthMode.AppPassword
            });
        }

        public Task DisconnectAsync(CancellationToken token)
        {
            // Nothing is cleared here; the stored email and protected password stay in DB.
            return Task.CompletedTask;
        }

        public bool IsAuthenticationRequired(Exception error)
        {
            // Only MailKit authentication failures ask for re-authentication; any other error does
            // not.
            return error is MailKit.Security.AuthenticationException;
        }
    }

    public sealed class DpapiGoogleTokenStore : Google.Apis.Util.Store.IDataStore
    {
        private readonly DB db;
        private readonly ICredentialStore store;

        public DpapiGoogleTokenStore(DB db, ICredentialStore store = null)
        {
            this.db = db;
            this.store = store ?? new DpapiCredentialStore();
        }

        public Task ClearAsync()
        {
            db.SaveSetting(DB.GmailTokenProtected, "");
            return Task.CompletedTask;
        }

        /// <summary>
        /// The key is ignored because the store holds a single token, so deleting any key clears
        /// it.
        /// </summary>
        public Task DeleteAsync<T>(string key)
        {
            return ClearAsync();
        }

        public Task<T> GetAsync<T>(string key)
        {
            string protectedValue = db.GetSetting(DB.GmailTokenProtected, "");
            string refreshToken = store.Unprotect(protectedValue);
            if (string.IsNullOrWhiteSpace(refreshToken))
                return Task.FromResult(default(T));

            // Only the refresh token is kept, so the returned response has no access token. The
            // cast through object throws InvalidCastException for any T other than TokenResponse.
            return Task.FromResult((T)(object)new Google.Apis.Auth.OAuth2.Responses.TokenResponse
            {
                RefreshToken = refreshToken
            });
        }

        public Task StoreAsync<T>(string key, T value)
        {
            var token = value as Google.Apis.Auth.OAuth2.Responses.TokenResponse;
            // Values without a refresh token are not saved, so a refresh that brings only an
            // access token keeps the earlier refresh token.
            if (token != null && !string.IsNullOrWhiteSpace(token.RefreshToken))
                db.SaveSetting(DB.GmailTokenProtected, store.Protect(token.RefreshToken));
            return Task.CompletedTask;
        }
    }
}
