/*
 * Keeps one login session per Windows user in a file under local application data, serialised to
 * JSON and encrypted with DPAPI for the current user plus a fixed entropy value. LoadSession
 * returns null for a missing, unreadable or undecryptable file, and saving and deleting swallow
 * their errors, so file and decryption errors are not thrown to callers. ValidateOffline decides
 * whether a cached session may be used without the server, and UpdateLastRunTime re-saves the
 * session stamped with the current time.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace MercadoPagoNotifyWPF
{
    public static class OfflineLicenseManager
    {
        /// <summary>
        /// Computing the path creates the folder if needed, so every read, write or delete first
        /// ensures it exists.
        /// </summary>
        private static string CachePath
        {
            get
            {
                var folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "MercadoPagoNotifyWPF"
                );
                Directory.CreateDirectory(folder);
                return Path.Combine(folder, "session.dat");
            }
        }

        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("MercadoPagoNotify2025SecureCache");

        public static void SaveSession(SessionInfo session)
        {
            if (session == null) return;

            try
            {
                // Stamps the passed session object itself, not only the saved copy.
                session.LastRunTime = DateTime.UtcNow;
                var json = JsonConvert.SerializeObject(session);
                var encrypted = ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(json),
                    Entropy,
                    DataProtectionScope.CurrentUser
                );
                File.WriteAllBytes(CachePath, encrypted);
            }
            catch (Exception)
            {
            }
        }

        public static SessionInfo LoadSession()
        {
            try
            {
                if (!File.Exists(CachePath)) return null;

                var encrypted = File.ReadAllBytes(CachePath);
                // Unprotect succeeds only for the same Windows user and the same entropy bytes;
                // otherwise the catch returns null.
                var decrypted = ProtectedData.Unprotect(
                    encrypted,
                    Entropy,
                    DataProtectionScope.CurrentUser
                );
                var json = Encoding.UTF8.GetString(decrypted);
                return JsonConvert.DeserializeObject<SessionInfo>(json);
            }
            catch
            {
                return null;
            }
        }

        public static ValidationResult ValidateOffline(SessionInfo session)
        {
            // Checks run in order and the first failure is returned: no session, no expiry date,
            // expired license, clock earlier than the last run, then offline grace used up.
            if (session == null)
                return ValidationResult.Fail("No hay sesión guardada");

            // Verificar expiración
            if (!session.ExpireAt.HasValue)
                return ValidationResult.Fail("No se pudo contactar con el servidor. Verifica tu conexión a internet.");

            // The clock check after this one allows five minutes of slack: with LastRunTime 10:10,
            // a clock reading 10:04 fails (earlier than 10:05) while 10:06 passes.
            if (session.IsExpired)
                return ValidationResult.Fail("Tu licencia ha expirado");

            // Verificar que el último tiempo de ejecución no sea en el futuro (manipulación)
            if (DateTime.UtcNow < session.LastRunTime.AddMinutes(-5))
                return ValidationResult.Fail("Se detectó un tiempo inválido");

            // Verificar gracia offline
            if (session.IsOfflineGraceExpired)
                return ValidationResult.Fail("Has excedido el tiempo de uso sin conexión. Necesitas conectarte a internet.");

            return ValidationResult.Ok();
        }

        public static void UpdateLastRunTime(SessionInfo session)
        {
            if (session == null) return;
            // Stamps the time and then saves, and SaveSession stamps it once more before writing.
            session.LastRunTime = DateTime.UtcNow;
            SaveSession(session);
        }

        public static void DeleteSession()
        {
            try
            {
                if (File.Exists(CachePath))
                    File.Delete(CachePath);
            }
            catch { }
        }
    }

    /// <summary>
    /// Fail always carries a message; Ok leaves ErrorMessage null.
    /// </summary>
    public class ValidationResult
    {
        public bool IsValid { get; set; }
        public string ErrorMessage { get; set; }

        public static ValidationResult Ok() => new ValidationResult { IsValid = true };
        public static ValidationResult Fail(string message) => new ValidationResult { IsValid = false, ErrorMessage = message };
    }
}
