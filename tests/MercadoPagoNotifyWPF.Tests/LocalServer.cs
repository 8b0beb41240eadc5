/*
 * Gives tests a real HTTP endpoint on loopback. The constructor takes a free port, starts an
 * HttpListener there and runs a background loop. The loop answers every request with the fixed
 * status and JSON body and records the method, path, headers and body of the latest request. Tests
 * read those properties after awaiting their own call, and Dispose closes the listener, which ends
 * the loop.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace MercadoPagoNotifyWPF.Tests;

/// <summary>
/// A one-answer HTTP server on 127.0.0.1 that records the last request.
/// </summary>
internal sealed class LocalServer : IDisposable
{
    private readonly HttpListener listener = new HttpListener();
    private readonly int status;
    private readonly string body;

    public string Url { get; }
    public string Method { get; private set; }
    public string PathAndQuery { get; private set; }
    public WebHeaderCollection Headers { get; private set; }
    public string RequestBody { get; private set; }

    public LocalServer(int status, string body)
    {
        this.status = status;
        this.body = body;
        // The URL ends in a slash because HttpListener prefixes must. Tests append their paths to
        // it.
        Url = "http://127.0.0.1:" + FreePort() + "/";
        listener.Prefixes.Add(Url);
        listener.Start();
        _ = Task.Run(ServeAsync);
    }

    /// <summary>
    /// Binding to port 0 lets the system pick an unused port, which is read and released at once.
    /// When nothing then listens on it, tests get an address that refuses connections.
    /// </summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                // Closing the listener makes this wait throw. Returning here is how the loop ends
                // quietly after Dispose.
                context = await listener.GetContextAsync();
            }
            catch (Exception)
            {
                return;
            }
            // The request is recorded before the reply is written, so a client holding its
            // response sees the values of its own request.
            Method = context.Request.HttpMethod;
            PathAndQuery = context.Request.Url.PathAndQuery;
            Headers = (WebHeaderCollection)context.Request.Headers;
            using (var reader = new StreamReader(context.Request.InputStream))
                RequestBody = await reader.ReadToEndAsync();
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        listener.Close();
    }
}
