/*
 * Writes time-stamped diagnostic lines. Poller passes Sys to providers as their error sink and
 * logs every failed source through it. The lock keeps lines from different threads whole. The
 * folder is MercadoPagoNotify, not the MercadoPagoNotifyWPF folder where DB keeps its database.
 */
using System;
using System.IO;

namespace MercadoPagoNotifyWPF
{
    public static class Logger
    {
        private static readonly object Gate = new object();

        /// <summary>
        /// Appends a time-stamped line to system.log beside App's startup.log. It never throws.
        /// </summary>
        public static void Sys(string message)
        {
            try
            {
                string logDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MercadoPagoNotify");
                Directory.CreateDirectory(logDir);
                lock (Gate)
                {
                    // The file is opened and closed on every call, so no handle is held between
                    // lines.
                    File.AppendAllText(
                        Path.Combine(logDir, "system.log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
                }
            }
            catch { }
        }
    }
}
