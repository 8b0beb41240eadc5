using System;
using System.IO;
using System.Windows.Media;

namespace MercadoPagoNotifyWPF
{
    /// <summary>
    /// Reproductor de archivos MP3 para notificaciones de pago
    /// </summary>
    public class PaymentSoundPlayer : IDisposable
    {
        /// <summary>
        /// Folder beside the executable that Settings lists the built-in sounds from.
        /// </summary>
        public const string BuiltInSoundFolder = "sounds";

        private System.Windows.Media.MediaPlayer player;

        /// <summary>
        /// Reproduce un archivo MP3
        /// </summary>
        public void Play(string filePath)
        {
            // A missing or empty path is ignored silently, so a notification never fails for lack
            // of a sound file.
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                return;

            try
            {
                // Any current sound is stopped and released first, so overlapping payments restart
                // the sound instead of mixing.
                Stop();

                player = new System.Windows.Media.MediaPlayer();
                // MediaPlayer needs an absolute URI, so a relative path throws and is swallowed
                // below.
                player.Open(new Uri(filePath, UriKind.Absolute));
                player.Volume = 1.0;
                player.Play();
            }
            catch (Exception)
            {
                // Fallo silencioso: no interrumpir el flujo de pago
            }
        }

        /// <summary>
        /// Detiene la reproducción actual
        /// </summary>
        public void Stop()
        {
            try
            {
                player?.Stop();
                player?.Close();
            }
            catch { }
            finally
            {
                // Cleared in finally so that a failed Stop or Close still leaves the player field
                // reset for the next Play.
                player = null;
            }
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
