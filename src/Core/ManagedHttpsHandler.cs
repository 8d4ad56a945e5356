/*
 * Sends each HTTP request to the API origin over a socket and TLS session it opens itself, so the
 * request always travels as HTTP/1.1. SendAsync checks the URL, buffers the body, and calls
 * Connect to race TCP connections across the resolved addresses. It then runs a BouncyCastle TLS
 * handshake whose certificate check goes through Trust and ValidateCertificate, writes a
 * hand-built request head and body, and leaves parsing of the reply to HttpResponseReader. Each
 * request uses a fresh connection that is disposed when SendAsync returns, and the optional
 * diagnostic callback receives a fixed marker string after each stage.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Org.BouncyCastle.Tls;
using Org.BouncyCastle.Tls.Crypto.Impl.BC;

namespace ObroZo.Core;

// WebView2 does not expose per-origin ALPN constraints, so its network service can select HTTP/2 or h3 for the API origin.
public sealed class ManagedHttpsHandler(Action<string>? diagnostic = null) : HttpMessageHandler
{
    private readonly Action<string>? diagnostic = diagnostic;

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellation)
    {
        // Only https requests to Api.Origin.Host on the scheme's default port get through;
        // anything else fails with IOException before any DNS lookup or connection.
        var uri = request.RequestUri ?? throw new IOException("Missing request URL");
        if (uri.Scheme != Uri.UriSchemeHttps || uri.Host != Api.Origin.Host || !uri.IsDefaultPort)
            throw new IOException("Untrusted request URL");
        // The whole body is read into memory first because its byte count is needed for
        // Content-Length; a request with no content sends an empty array and Content-Length: 0.
        var body = request.Content is null
            ? []
            : await request.Content.ReadAsByteArrayAsync(cancellation).ConfigureAwait(false);
        diagnostic?.Invoke("connect-start");
        using var tcp = await Connect(uri.Host, uri.Port, cancellation).ConfigureAwait(false);
        // Disposing the TCP client when the token fires makes pending reads and writes on its
        // stream fail, which is how cancellation reaches the synchronous handshake and the
        // response read.
        using var cancellationRegistration = cancellation.Register(tcp.Dispose);
        diagnostic?.Invoke("connect-complete");
        await using var raw = tcp.GetStream();
        var tls = new TlsClientProtocol(raw);
        // The handshake runs synchronously on the raw network stream; a certificate rejected in
        // Trust surfaces here as an exception before any request bytes are written.
        tls.Connect(new HostTlsClient(uri.Host));
        diagnostic?.Invoke("tls-complete");
        await using var clear = tls.Stream;
        var head = new StringBuilder();
        head.Append(request.Method).Append(' ').Append(uri.PathAndQuery).Append(" HTTP/1.1\r\n");
        head.Append("Host: ").Append(uri.Host).Append("\r\n");
        // Connection: close lets the server end the session after one response, matching the
        // one-connection-per-request design, and identity encoding asks it not to compress the
        // body.
        head.Append("Connection: close\r\n");
        head.Append("Accept-Encoding: identity\r\n");
        // Request headers are copied with multiple values joined by commas; of the content headers
        // only Content-Type is forwarded. The head is ASCII-encoded below, so non-ASCII header
        // text does not survive unchanged.
        foreach (var header in request.Headers)
            head.Append(header.Key).Append(": ").Append(string.Join(", ", header.Value)).Append("\r\n");
        if (request.Content?.Headers.ContentType is not null)
            head.Append("Content-Type: ").Append(request.Content.Headers.ContentType).Append("\r\n");
        head.Append("Content-Length: ").Append(body.Length).Append("\r\n\r\n");
        var requestBytes = Encoding.ASCII.GetBytes(head.ToString());
        await clear.WriteAsync(requestBytes, cancellation).ConfigureAwait(false);
        if (body.Length > 0)
            await clear.WriteAsync(body, cancellation).ConfigureAwait(false);
        await clear.FlushAsync(cancellation).ConfigureAwait(false);
        diagnostic?.Invoke("request-sent");
        var response = await HttpResponseReader.Read(clear, request, cancellation).ConfigureAwait(false);
        diagnostic?.Invoke("response-received");
        return response;
    }

    // Chrome uses Happy Eyeballs; without the stagger, an IPv6 route blackhole waits for the full OS TCP timeout.
    private static async Task<TcpClient> Connect(string host, int port, CancellationToken cancellation)
    {
        // OrderBy is stable, so IPv4 addresses move ahead of IPv6 ones while DNS order within each
        // family is kept, and IPv4 attempts start first in the stagger.
        var addresses = (await Dns.GetHostAddressesAsync(host, cancellation).ConfigureAwait(false))
            .OrderBy(address => address.AddressFamily == AddressFamily.InterNetwork ? 0 : 1)
            .ToArray();
        if (addresses.Length == 0)
            throw new IOException("Could not reach RalroTra. Check the connection and try again.");
        using var race = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // The linked source ends the race after 12 seconds or when the caller cancels; the winning
        // attempt also cancels it to stop the others.
        race.CancelAfter(TimeSpan.FromSeconds(12));
        var winner = new TaskCompletionSource<TcpClient>(TaskCreationOptions.RunContinuationsAsynchronously);
        var opened = new List<TcpClient>();
        var failures = 0;
        for (var index = 0; index < addresses.Length; index++)
        {
            var address = addresses[index];
            // Starts are staggered 300 ms apart: with three addresses, attempts begin at 0, 300
            // and 600 ms unless one connects first.
            var delay = index * 300;
            _ = Task.Run(async () =>
            {
                TcpClient? tcp = null;
                try
                {
                    if (delay > 0)
                        await Task.Delay(delay, race.Token);
                    tcp = new TcpClient();
                    // Each client is recorded under the lock before connecting, so the caller can
                    // dispose attempts still in flight once a winner is chosen.
                    lock (opened)
                        opened.Add(tcp);
                    await tcp.ConnectAsync(address, port, race.Token);
                    // Only the first successful connect wins; its task cancels the race token,
                    // which aborts pending delays and connects.
                    if (winner.TrySetResult(tcp))
                    {
                        race.Cancel();
                        return;
                    }
                    tcp.Dispose();
                }
                catch
                {
                    tcp?.Dispose();
                    // Any exception, cancellation included, counts as a failure; only when every
                    // address has failed does the race end, so a timeout or caller cancellation
                    // also surfaces as this IOException.
                    if (Interlocked.Increment(ref failures) == addresses.Length)
                        winner.TrySetException(
                            new IOException("Could not reach RalroTra. Check the connection and try again."));
                }
            });
        }
        var connected = await winner.Task.ConfigureAwait(false);
        // Losing clients still in the list are disposed here too, covering attempts that had not
        // yet reacted to the cancellation.
        lock (opened)
            foreach (var other in opened)
                if (!ReferenceEquals(other, connected))
                    other.Dispose();
        return connected;
    }

    /// <summary>
    /// BouncyCastle client settings for one host: Trust as the certificate check, the host as the
    /// SNI name, and HTTP/1.1 as the only ALPN offer.
    /// </summary>
    private sealed class HostTlsClient(string host) : DefaultTlsClient(new BcTlsCrypto())
    {
        public override TlsAuthentication GetAuthentication() => new Trust(host);

        protected override IList<ServerName>? GetSniServerNames()
        {
            return new List<ServerName> { new(NameType.host_name, Encoding.ASCII.GetBytes(host)) };
        }

        protected override IList<ProtocolName>? GetProtocolNames()
        {
            return new List<ProtocolName> { ProtocolName.Http_1_1 };
        }
    }

    private sealed class Trust(string host) : TlsAuthentication
    {
        private readonly string host = host;

        public void NotifyServerCertificate(TlsServerCertificate serverCertificate)
        {
            // Only the leaf at index 0 is taken from the server's chain and re-encoded so the
            // platform X509 APIs can check it.
            var certificate = serverCertificate.Certificate.GetCertificateAt(0).GetEncoded();
            using var trusted = X509CertificateLoader.LoadCertificate(certificate);
            ValidateCertificate(trusted, host);
        }

        /// <summary>
        /// No client certificate is offered, whatever the server requests.
        /// </summary>
        public TlsCredentials? GetClientCredentials(Org.BouncyCastle.Tls.CertificateRequest certificateRequest) => null;
    }

    internal static void ValidateCertificate(X509Certificate2 certificate, string host)
    {
        // Wildcard names are allowed but the subject common name is ignored, so the host must
        // appear in the Subject Alternative Name extension.
        if (!certificate.MatchesHostname(host, true, false))
            throw new IOException("Untrusted server certificate");
        using var chain = new X509Chain();
        // The platform builds the chain from the leaf alone, with online revocation checking, no
        // ignored verification errors and a required application policy; any failure rejects the
        // handshake.
        chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
        chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
        chain.ChainPolicy.ApplicationPolicy.Add(new Oid("1.3.6.1.5.5.7.3.1"));
        if (!chain.Build(certificate))
            throw new IOException("Untrusted server certificate chain");
    }
}
