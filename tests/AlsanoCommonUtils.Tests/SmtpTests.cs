using System.Net;
using System.Net.Sockets;
using System.Text;
using Alsano.CommonUtils.Misc;

namespace Alsano.CommonUtils.Tests;

[Collection("Console")]
public class SmtpTests
{
    private static readonly string[] FullDialogue =
    {
        "220 ready\r\n", "250-hello\r\n250 AUTH LOGIN\r\n", "250 ok\r\n", "250 ok\r\n", "220 go ahead\r\n",
        "334 VXNlcm5hbWU6\r\n", "334 UGFzc3dvcmQ6\r\n", "235 2.7.0 accepted\r\n",
    };

    [Fact]
    public void IsValidCredentialsWalksTheWholeDialogue()
    {
        var (valid, received, _) = CheckAgainstPeer(FullDialogue);

        Assert.True(valid);
        Assert.StartsWith("HELO ", received[0]);
        Assert.Equal(new[] { "AUTH LOGIN PLAIN", "ENHANCEDSTATUSCODES", "STARTTLS", "AUTH LOGIN",
            Convert.ToBase64String(Encoding.UTF8.GetBytes("user")), Convert.ToBase64String(Encoding.UTF8.GetBytes("secret")) }, received.Skip(1));
    }

    [Fact]
    public void AWrongReplyCodeGivesFalseAndPrintsTheReply()
    {
        var dialogue = FullDialogue.Take(7).Append("535 5.7.8 bad credentials\r\n").ToArray();

        var (valid, _, printed) = CheckAgainstPeer(dialogue);

        Assert.False(valid);
        Assert.Contains("535 5.7.8 bad credentials", printed);
    }

    private static (bool valid, List<string> received, string printed) CheckAgainstPeer(string[] replies)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var peer = Task.Run(() =>
        {
            using var client = listener.AcceptTcpClient();
            var stream = client.GetStream();
            var reader = new StreamReader(stream, Encoding.ASCII);
            var received = new List<string>();
            stream.Write(Encoding.ASCII.GetBytes(replies[0]));
            foreach (var reply in replies.Skip(1))
            {
                received.Add(reader.ReadLine());
                stream.Write(Encoding.ASCII.GetBytes(reply));
            }
            return received;
        });
        var email = new EmailUtils(new SMTPSettingsEntity
        {
            SmtpHost = "127.0.0.1", SmtpPort = ((IPEndPoint)listener.LocalEndpoint).Port,
            FromEmail = "from@example.com", SmtpUsername = "user", SmtpPassword = "secret",
        });
        bool valid = false;
        var printed = ConsoleCollection.Run("", () => valid = email.IsValidCredentials());
        listener.Stop();
        return (valid, peer.Result, printed);
    }
}
