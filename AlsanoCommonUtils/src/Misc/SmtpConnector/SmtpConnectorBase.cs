/*
 * Abstract base for SMTP connectors. It stores the server address and port given to the
 * constructor and leaves sending data, checking a numeric response code and reading the last
 * message to subclasses; EOF is the CRLF line terminator.
 */
namespace Alsano.CommonUtils.Misc.SmtpConnector
{
    abstract class SmtpConnectorBase
    {
        protected string SmtpServerAddress { set; get; }
        protected int Port { set; get; }

        public const string EOF = "\r\n";

        protected SmtpConnectorBase(string smtpServerAddress, int port)
        {
            this.SmtpServerAddress = smtpServerAddress;
            this.Port = port;
        }
        public abstract bool CheckResponse(int expectedCode);
        public abstract void SendData(string data);
        public abstract string LastMessage();
    }
}
