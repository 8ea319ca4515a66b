/*
 * Serves product images over HTTPS on the loopback address so download code can be tested against
 * real TLS. The constructor creates a self-signed certificate, adds its public part to the
 * CurrentUser Root store, starts a listener on a free port and begins accepting connections in the
 * background; Dispose stops the listener and removes the certificate again. Each connection
 * carries one GET request: the path names a key in Files, the reply is that body or a 404, and
 * Hits counts every request per name so tests can tell cached reads from downloads.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace IxbeTix.BoothLibraryUnity.Tests
{
    /// <summary>
    /// Product images over HTTPS on 127.0.0.1, with a self-signed certificate that the test trusts
    /// in the CurrentUser Root store while the server runs.
    /// </summary>
    internal sealed class ImageServer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the operating system choose a free port; Url reads the chosen port back from
        /// LocalEndpoint.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly X509Certificate2 certificate;
        private readonly X509Certificate2 trusted;
        public readonly ConcurrentDictionary<string, byte[]> Files = new ConcurrentDictionary<string, byte[]>();
        public readonly ConcurrentDictionary<string, int> Hits = new ConcurrentDictionary<string, int>();

        public ImageServer()
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddIpAddress(IPAddress.Loopback);
            request.CertificateExtensions.Add(names.Build());
            // The critical basic constraints extension marks the certificate as a certificate
            // authority, as expected of one placed in the Root store.
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            // The validity runs from one day before now to one day after, so small clock
            // differences cannot make it not yet valid or expired.
            using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
            // The PFX round trip yields a copy with its private key, which SslStream needs to
            // authenticate as server; the raw DER copy below holds only the public part for the
            // store.
            certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
            trusted = X509CertificateLoader.LoadCertificate(created.RawData);
            using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(trusted);
            }
            listener.Start();
            Task.Run(Accept);
        }

        public string Url(string name) => "https://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/" + name;
        public int HitsFor(string name) => Hits.TryGetValue(name, out int count) ? count : 0;

        /// <summary>
        /// Loops until AcceptTcpClientAsync throws, which happens once Dispose stops the listener;
        /// each client is served on its own task so a slow handshake does not block the next
        /// accept.
        /// </summary>
        private async Task Accept()
        {
            while (true)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Serve(client));
            }
        }

        private async Task Serve(TcpClient client)
        {
            using (client)
            using (var ssl = new SslStream(client.GetStream()))
            {
                try
                {
                    await ssl.AuthenticateAsServerAsync(certificate);
                    var reader = new StreamReader(ssl, Encoding.ASCII);
                    string requestLine = await reader.ReadLineAsync();
                    // Reads and discards header lines up to the blank line that ends the request;
                    // headers are never used.
                    while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
                    // The path is the second space-separated token of the request line, so "GET
                    // /101.png HTTP/1.1" gives "101.png".
                    string name = requestLine.Split(' ')[1].TrimStart('/');
                    // Counted before the lookup, so requests answered with 404 also show in Hits.
                    Hits.AddOrUpdate(name, 1, (_, count) => count + 1);
                    Files.TryGetValue(name, out byte[] body);
                    // Connection: close with an exact Content-Length means one request per
                    // connection; the client reads the body length and the socket is then
                    // disposed.
                    string head = body == null ? "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"
                        : "HTTP/1.1 200 OK\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n";
                    await ssl.WriteAsync(Encoding.ASCII.GetBytes(head));
                    if (body != null) await ssl.WriteAsync(body);
                }
                catch (Exception) { }
            }
        }

        public void Dispose()
        {
            listener.Stop();
            using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Remove(trusted);
        }
    }
}
