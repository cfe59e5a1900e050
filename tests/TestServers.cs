/*
 * Provides two throwaway servers on the loopback address for the HTTP tests. WebServer wraps
 * HttpListener and lets a test decide every response through a handler. TlsServer speaks minimal
 * HTTP over TLS by hand so that a self-signed certificate can be served. Each one runs its accept
 * loop on a background task started in its constructor, exposes its Address once listening, and
 * stops listening on Dispose.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace EasyWsdl.Clients.Retriever.Tests;

/// <summary>An http server on 127.0.0.1 that answers each request with its handler, one at a time.</summary>
internal sealed class WebServer : IDisposable
{
    private readonly HttpListener listener = new();

    public WebServer(Action<HttpListenerContext> handler)
    {
        // The port comes from FreePort, since HttpListener prefixes need a concrete port.
        Address = new Uri($"http://127.0.0.1:{FreePort()}/");
        listener.Prefixes.Add(Address.AbsoluteUri);
        listener.Start();
        // Requests are awaited and handled one after another, so handlers never run concurrently.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                handler(context);
                // The loop closes every response after its handler returns, so handlers only set
                // the status, headers or body.
                context.Response.Close();
            }
        });
    }

    public Uri Address { get; }

    public static void Reply(HttpListenerContext context, string body)
    {
        context.Response.ContentType = "text/xml";
        // Only the content type and body are set here; the loop sends the response when it closes
        // it.
        context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(body));
    }

    public void Dispose() => listener.Close();

    private static int FreePort()
    {
        // Binding to port 0 lets the system pick an unused port, which is read back and released
        // for the listener to take.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}

/// <summary>An https server on 127.0.0.1 with a self-signed certificate that answers every request with one body.</summary>
internal sealed class TlsServer : IDisposable
{
    private readonly TcpListener listener = new(IPAddress.Loopback, 0);

    public TlsServer(string body)
    {
        using var key = RSA.Create(2048);
        // The validity window runs from a day before to a day after now, so the certificate is
        // current while the test runs.
        var certificate = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        listener.Start();
        Address = new Uri($"https://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/");
        _ = Task.Run(async () =>
        {
            while (true)
            {
                // Each connection serves one request and is then closed, which matches the
                // Connection: close header it sends.
                using var client = await listener.AcceptTcpClientAsync();
                // A handshake the client aborts because it rejects the certificate, or a dropped
                // connection, ends only that connection and not the loop.
                try
                {
                    using var tls = new SslStream(client.GetStream());
                    await tls.AuthenticateAsServerAsync(certificate);
                    using var reader = new StreamReader(tls, leaveOpen: true);
                    // Request lines are read up to the blank line that ends the headers; the
                    // request itself is ignored.
                    while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
                    var content = Encoding.UTF8.GetBytes(body);
                    // Content-Length is the UTF-8 byte count of the body, not its character count.
                    await tls.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Type: text/xml\r\nContent-Length: {content.Length}\r\nConnection: close\r\n\r\n"));
                    await tls.WriteAsync(content);
                }
                catch (AuthenticationException) { }
                catch (IOException) { }
            }
        });
    }

    public Uri Address { get; }

    public void Dispose() => listener.Stop();
}
