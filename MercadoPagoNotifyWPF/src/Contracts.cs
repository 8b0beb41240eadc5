/*
 * Declares contracts for Gmail sign-in, turning a MIME message into a payment event, and
 * protecting stored strings, plus the two Gmail sign-in modes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MimeKit;
namespace MercadoPagoNotifyWPF
{
    public interface IGmailAuthProvider
    {
        Task<GmailAuthSession> AuthenticateAsync(CancellationToken token);
        Task DisconnectAsync(CancellationToken token);
        /// <summary>
        /// Reports whether a given exception calls for authenticating again.
        /// </summary>
        bool IsAuthenticationRequired(Exception error);
    }

    public interface IEmailPaymentParser
    {
        PaymentEvent Parse(MimeMessage message, string externalId);
    }

    public interface ICredentialStore
    {
        string Protect(string value);
        string Unprotect(string value);
    }

    public enum GmailAuthMode
    {
        OAuth,
        AppPassword
    }
}
