using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;

namespace Alsano.CommonUtils.Misc.SmtpConnector
{
    /// <summary>
    /// Talks SMTP over a plain TCP connection, opened when the connector is made, until StartTls.
    /// </summary>
    class SmtpConnectorWithoutSsl : SmtpConnectorBase
    {
        private StreamReader _reader;
        private Stream _stream;
        private string _lastMessage;

        public SmtpConnectorWithoutSsl(string smtpServerAddress, int port) : base(smtpServerAddress, port)
        {
            _stream = new TcpClient(SmtpServerAddress, Port).GetStream();
            _reader = new StreamReader(_stream, Encoding.ASCII);
        }

        /// <summary>
        /// Reads one whole reply: continuation lines ("250-...") up to the line whose code is
        /// followed by a space or by nothing.
        /// </summary>
        public override bool CheckResponse(int expectedCode)
        {
            var reply = new StringBuilder();
            string line;
            do
            {
                line = _reader.ReadLine();
                if (line == null)
                {
                    break;
                }
                reply.Append(line).Append(EOF);
            } while (line.Length > 3 && line[3] == '-');

            _lastMessage = reply.ToString();
            return line != null && line.Length >= 3 && int.TryParse(line.Substring(0, 3), out var code) && code == expectedCode;
        }

        /// <summary>
        /// Call after the server's 220 reply to STARTTLS: the rest of the dialogue goes over TLS,
        /// with the server's certificate checked against SmtpServerAddress.
        /// </summary>
        public void StartTls()
        {
            var sslStream = new SslStream(_stream);
            sslStream.AuthenticateAsClient(SmtpServerAddress);
            _stream = sslStream;
            _reader = new StreamReader(_stream, Encoding.ASCII);
        }

        public override void SendData(string data)
        {
            var bytes = Encoding.ASCII.GetBytes(data);
            _stream.Write(bytes, 0, bytes.Length);
        }

        public override string LastMessage()
        {
            return _lastMessage;
        }
    }
}
