/*
 * Exercises the Gmail sign-in classes against a new temporary database for each test. The
 * app-password provider reads the saved address and the protected password. The OAuth provider
 * refuses when no token is stored or when the saved client id no longer matches the stored hash,
 * and its exceptions are sorted into reconnect-needed and configuration errors. The token store
 * keeps a single protected refresh token. The providers and the token store share the same DB and
 * ICredentialStore, so what one writes through Protect the others read back through Unprotect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2.Responses;
using Xunit;

namespace MercadoPagoNotifyWPF.Tests;

public sealed class GmailTests : IDisposable
{
    /// <summary>
    /// A reversible store in place of DPAPI, which Linux lacks.
    /// </summary>
    private sealed class TestCredentialStore : ICredentialStore
    {
        /// <summary>
        /// The fixed prefix makes protected settings easy to check by eye, as the p:refresh-1
        /// assertion does.
        /// </summary>
        public string Protect(string value) => "p:" + value;

        /// <summary>
        /// A value without the prefix, null included, unprotects to empty text rather than
        /// throwing.
        /// </summary>
        public string Unprotect(string value) => value != null && value.StartsWith("p:") ? value.Substring(2) : "";
    }

    private readonly string path = Path.Combine(Path.GetTempPath(), "mpn-" + Guid.NewGuid().ToString("N") + ".db");
    private readonly DB db;
    private readonly TestCredentialStore store = new TestCredentialStore();

    public GmailTests()
    {
        db = new DB(path);
    }

    public void Dispose()
    {
        db.Dispose();
        File.Delete(path);
    }

    [Fact]
    public async Task TheAppPasswordProviderReadsWhatSettingsSaves()
    {
        var provider = new AppPasswordGmailAuthProvider(db, store);
        // With no address or password saved, authentication throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => provider.AuthenticateAsync(CancellationToken.None));

        // The address is saved with spaces around it and must come back trimmed. The password is
        // stored protected and comes back unchanged, inner space included, as the session's
        // AccessToken.
        db.SaveSettings(new Dictionary<string, string>
        {
            ["totalcoin_email"] = " ana@example.com ",
            ["totalcoin_app_password"] = store.Protect("abcd efgh")
        });
        var session = await provider.AuthenticateAsync(CancellationToken.None);

        Assert.Equal("ana@example.com", session.Email);
        Assert.Equal("abcd efgh", session.AccessToken);
        Assert.Equal(GmailAuthMode.AppPassword, session.Mode);
        // A MailKit authentication failure asks for new credentials; an IOException does not.
        Assert.True(provider.IsAuthenticationRequired(new MailKit.Security.AuthenticationException()));
        Assert.False(provider.IsAuthenticationRequired(new IOException()));
    }

    [Fact]
    public async Task OAuthRefusesWithoutATokenOrWithAnotherClientId()
    {
        var provider = new GoogleOAuthGmailAuthProvider(db, store);
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => provider.AuthenticateAsync(CancellationToken.None));
        Assert.Equal(Const.OAuthNotConnected, missing.Message);

        // A stored refresh token is not enough on its own. The manifest hash is the lowercase hex
        // SHA-256 of a UTF-8 client id. It is computed here from an id other than the one saved
        // under GmailClientIdSetting, so the provider must report that a disconnect is needed.
        await new DpapiGoogleTokenStore(db, store).StoreAsync("user", new TokenResponse { RefreshToken = "refresh-1" });
        db.SaveSetting(Const.GmailClientIdSetting, "client-2.apps.googleusercontent.com");
        db.SaveSetting(Const.OAuthManifestClientIdHash,
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("client-1.apps.googleusercontent.com"))).ToLowerInvariant());
        var changed = await Assert.ThrowsAsync<InvalidOperationException>(() => provider.AuthenticateAsync(CancellationToken.None));
        Assert.Equal(Const.OAuthManifestChangedRequiresDisconnect, changed.Message);
    }

    [Fact]
    public void OAuthErrorsAreSortedIntoReconnectAndConfiguration()
    {
        var provider = new GoogleOAuthGmailAuthProvider(db, store);

        // Reconnect is required for invalid_grant, insufficient scope, access_denied, a MailKit
        // authentication failure, and a wrapper whose inner exception carries a 401 Unauthorized
        // message, so the check must look at inner exceptions. A server_error and a connection
        // reset do not require it.
        Assert.True(provider.IsAuthenticationRequired(new GoogleOAuthFailureException("invalid_grant", "Token has been expired or revoked.")));
        Assert.True(provider.IsAuthenticationRequired(new GoogleOAuthFailureException("ACCESS_TOKEN_SCOPE_INSUFFICIENT", null)));
        Assert.True(provider.IsAuthenticationRequired(new TokenResponseException(new TokenErrorResponse { Error = "access_denied" })));
        Assert.True(provider.IsAuthenticationRequired(new MailKit.Security.AuthenticationException()));
        Assert.True(provider.IsAuthenticationRequired(new Exception("wrap", new Exception("401 (Unauthorized)"))));
        Assert.False(provider.IsAuthenticationRequired(new GoogleOAuthFailureException("server_error", null)));
        Assert.False(provider.IsAuthenticationRequired(new IOException("connection reset")));

        // The static configuration check is separate: invalid_client and unauthorized_client
        // count, while an expired grant and unrelated exceptions do not.
        Assert.True(GoogleOAuthGmailAuthProvider.IsConfigurationError(new GoogleOAuthFailureException("invalid_client", null)));
        Assert.True(GoogleOAuthGmailAuthProvider.IsConfigurationError(new TokenResponseException(new TokenErrorResponse { Error = "unauthorized_client" })));
        Assert.False(GoogleOAuthGmailAuthProvider.IsConfigurationError(new GoogleOAuthFailureException("invalid_grant", null)));
        Assert.False(GoogleOAuthGmailAuthProvider.IsConfigurationError(new InvalidOperationException()));
    }

    [Fact]
    public async Task TheTokenStoreKeepsOneProtectedRefreshToken()
    {
        var tokens = new DpapiGoogleTokenStore(db, store);
        // An empty store yields null rather than throwing.
        Assert.Null(await tokens.GetAsync<TokenResponse>("user"));

        await tokens.StoreAsync("user", new TokenResponse { RefreshToken = "refresh-1" });
        // A later response holding only an access token does not erase the saved refresh token.
        // The setting ends up holding just the protected refresh token.
        await tokens.StoreAsync("user", new TokenResponse { AccessToken = "only-access" });

        Assert.Equal("p:refresh-1", db.GetSetting(DB.GmailTokenProtected, ""));
        // A different key still returns the same token, so the store keeps one token for the whole
        // database.
        Assert.Equal("refresh-1", (await tokens.GetAsync<TokenResponse>("other-key")).RefreshToken);

        // DeleteAsync clears the token, so the next read is null again.
        await tokens.DeleteAsync<TokenResponse>("user");
        Assert.Null(await tokens.GetAsync<TokenResponse>("user"));
    }
}
