/*
 * Downloads, as soon as the window loads, the installer named by an UpdateInfo, showing progress,
 * then launches the saved file through the shell. The download streams into a file in the temp
 * folder. Any failure, from a bad URL to a failed launch, ends in an orange-red status message,
 * and the window stays open.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;

namespace MercadoPagoNotifyWPF
{
    public partial class UpdateDownloadWindow : Window
    {
        private readonly UpdateInfo info;

        public UpdateDownloadWindow(UpdateInfo info)
        {
            InitializeComponent();
            this.info = info;
            // With a null info the title ends after "versión", and the download in Window_Loaded
            // then fails into the error message.
            txtTitle.Text = "Descargando la versión " + info?.Version;
        }

        /// <summary>
        /// Downloads the installer to the temp folder, then starts it. A failure is shown here.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var uri = new Uri(info.DownloadUrl);
                // The file takes its name from the URL path; a path ending in a slash gives an
                // empty name, so the fixed setup name is used. File.Create overwrites a file of
                // that name already in the temp folder.
                string fileName = Path.GetFileName(uri.LocalPath);
                string path = Path.Combine(Path.GetTempPath(), string.IsNullOrWhiteSpace(fileName) ? "MercadoPagoNotifySetup.exe" : fileName);
                using (var http = new HttpClient())
                using (var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    long? total = response.Content.Headers.ContentLength;
                    // Without a Content-Length the bar runs indeterminate and only the KB count
                    // changes.
                    progressBar.IsIndeterminate = total == null;
                    using (var input = await response.Content.ReadAsStreamAsync())
                    using (var output = File.Create(path))
                    {
                        var buffer = new byte[81920];
                        long received = 0;
                        int read;
                        while ((read = await input.ReadAsync(buffer, 0, buffer.Length)) > 0)
                        {
                            await output.WriteAsync(buffer, 0, read);
                            received += read;
                            // False when total is null or zero, which also avoids a division by
                            // zero. 40,960 of 409,600 bytes sets the bar to 10.
                            if (total > 0)
                                progressBar.Value = received * 100.0 / total.Value;
                            // Integer division, so 1,500 bytes shows as 1 KB.
                            txtStatus.Text = (received / 1024) + " KB descargados";
                        }
                    }
                }

                progressBar.IsIndeterminate = false;
                progressBar.Value = 100;
                txtStatus.Text = "Descarga completa. Iniciando el instalador...";
                // UseShellExecute starts the installer as a double-click would; this window is not
                // closed afterwards.
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                progressBar.IsIndeterminate = false;
                txtStatus.Text = "No se pudo descargar la actualización: " + ex.Message;
                txtStatus.Foreground = System.Windows.Media.Brushes.OrangeRed;
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
