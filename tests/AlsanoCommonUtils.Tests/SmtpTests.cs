/*
 * Drives EmailUtils.IsValidCredentials against a scripted SMTP peer on loopback and records each
 * line the client sends. With a self-signed certificate the TLS handshake must fail before any
 * login is sent. A refusal reply to STARTTLS must give false and be printed. CheckAgainstPeer runs
 * the peer on a background task, catches the client's exception, and returns validity, the
 * received lines, the printed text and the error.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Alsano.CommonUtils.Misc;

namespace Alsano.CommonUtils.Tests;

[Collection("Console")]
public class SmtpTests
{
    [Fact]
    public void IsValidCredentialsSwitchesToTlsAndChecksTheCertificateBeforeTheLogin()
    {
        using var key = RSA.Create(2048);
        using var certificate = new CertificateRequest("CN=smtp.example.com", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));

        // The multi-line EHLO reply advertises STARTTLS. Only EHLO and STARTTLS reach the peer,
        // which shows that no credentials were sent before the certificate was checked.
        var (_, received, _, error) = CheckAgainstPeer(new[] { "220 ready\r\n", "250-hello\r\n250 STARTTLS\r\n", "220 go ahead\r\n" }, certificate);

        Assert.IsType<AuthenticationException>(error);
        Assert.StartsWith("EHLO ", received[0]);
        Assert.Equal("STARTTLS", received[1]);
    }

    [Fact]
    public void AWrongReplyCodeGivesFalseAndPrintsTheReply()
    {
        // 454 refuses STARTTLS, so the check stops there and returns false.
        var (valid, received, printed, _) = CheckAgainstPeer(new[] { "220 ready\r\n", "250 hello\r\n", "454 4.7.0 TLS not available\r\n" });

        Assert.False(valid);
        Assert.Equal("STARTTLS", received[1]);
        Assert.Contains("454 4.7.0 TLS not available", printed);
    }

    private static (bool valid, List<string> received, string printed, Exception error) CheckAgainstPeer(string[] replies, X509Certificate2 certificate = null)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var peer = Task.Run(() =>
        {
            using var client = listener.AcceptTcpClient();
            // The read timeout keeps the peer from blocking forever if the client stops sending.
            client.ReceiveTimeout = 10000;
            var stream = client.GetStream();
            var reader = new StreamReader(stream, Encoding.ASCII);
            var received = new List<string>();
            // The greeting is sent unprompted. Each later reply answers one line read from the
            // client.
            stream.Write(Encoding.ASCII.GetBytes(replies[0]));
            foreach (var reply in replies.Skip(1))
            {
                received.Add(reader.ReadLine());
                stream.Write(Encoding.ASCII.GetBytes(reply));
            }
            try
            {
                // The server side of the handshake fails when the client rejects the certificate,
                // so that exception is ignored and the received lines are still returned.
                if (certificate != null)
                    new SslStream(stream).AuthenticateAsServer(certificate);
            }
            catch (AuthenticationException)
            {
            }
            return received;
        });
        var email = new EmailUtils(new SMTPSettingsEntity
        {
            SmtpHost = "127.0.0.1", SmtpPort = ((IPEndPoint)listener.LocalEndpoint).Port,
            FromEmail = "from@example.com", SmtpUsername = "user", SmtpPassword = "secret",
        });
        bool valid = false;
        Exception error = null;
        // The returned text is whatever the check printed, so replies the client reports can be
        // asserted.
        var printed = ConsoleCollection.Run("", () =>
        {
            try
            {
                valid = email.IsValidCredentials();
            }
            catch (Exception e)
            {
                error = e;
            }
        });
        // peer.Result waits for the peer task and returns the lines it recorded.
        listener.Stop();
        return (valid, peer.Result, printed, error);
    }
}
