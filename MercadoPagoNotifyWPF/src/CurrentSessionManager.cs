using System;
using System.Security.Cryptography;
using System.Text;

namespace MercadoPagoNotifyWPF
{
    /// <summary>
    /// Holds the signed-in session for the whole app.
    /// </summary>
    public static class CurrentSessionManager
    {
        public const string CurrentAppId = "MercadoPagoNotifyWPF";

        /// <summary>
        /// A SHA-256 of the machine and Windows user names, so it stays the same on every start.
        /// </summary>
        public static string HardwareId { get; } = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + Environment.UserName))).ToLowerInvariant();

        public static SessionInfo CurrentSession { get; private set; }

        public static void SetSession(SessionInfo session)
        {
            CurrentSession = session;
        }

        public static void Clear()
        {
            CurrentSession = null;
        }
    }
}
