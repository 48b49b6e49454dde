/*
 * Sends email through System.Net.Mail in two ways. SendRawHtmlEmail turns inline base64 data-URI
 * images in the body into CID attachments. SendEmail loads an HTML template from disk, fills its
 * %key% placeholders and attaches a brand logo. Both send methods catch any exception and return
 * it instead of throwing, and null means the send succeeded. IsValidCredentials tests the login
 * separately, over a raw SMTP connection rather than through the SmtpClient, and toBase64 is a
 * standalone ASCII helper.
 */
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Alsano.CommonUtils.Misc.SmtpConnector;

namespace Alsano.CommonUtils.Misc;

/// <summary>
/// Holds one SmtpClient and one MailMessage that every send reuses. Recipients added by a send
/// stay on the message until ClearMailMessageToQueue; each send replaces the attachments of the
/// one before.
/// </summary>
public class EmailUtils
{
    private SmtpClient Client { get; }

    private SMTPSettingsEntity SmtpConfig { get; }

    private MailMessage MailMessage { get; }
    
    /// <summary>
    /// FromEmail must still parse as a MailAddress even when mailFrom is given, because it is
    /// assigned first and an invalid value throws here.
    /// </summary>
    public EmailUtils(SMTPSettingsEntity smtpCfg, string? mailFrom = null)
    {
        SmtpConfig = smtpCfg;
        MailMessage = new MailMessage()
        {
            From = new MailAddress(smtpCfg.FromEmail)
        };

        if (mailFrom != null)
        {
            MailMessage.From = new MailAddress(mailFrom);
        }

        // SmtpPort and EnableSSL are applied only when both username and password are non-empty.
        // Otherwise the client keeps SmtpClient's default port and SSL settings and uses default
        // credentials.
        if (!string.IsNullOrEmpty(smtpCfg.SmtpUsername) && !string.IsNullOrEmpty(smtpCfg.SmtpPassword))
        {
            Client = new SmtpClient(smtpCfg.SmtpHost)
            {
                UseDefaultCredentials = false,
                Credentials = new NetworkCredential(smtpCfg.SmtpUsername, smtpCfg.SmtpPassword),
                Port = smtpCfg.SmtpPort,
                EnableSsl = smtpCfg.EnableSSL
            };
        }
        else
        {
            Client = new SmtpClient(smtpCfg.SmtpHost)
            {
                UseDefaultCredentials = true
            };
        }
    }

    /// <summary>
    /// The isBodyHtml flag only marks the message as HTML. The base64 image extraction runs either
    /// way.
    /// </summary>
    public Exception? SendRawHtmlEmail(IEnumerable<string> mailTo, string subject, string body = "",
        string? files = null, bool isBodyHtml = true)
    {
        try
        {
            // This runs before any message state changes, so a malformed base64 payload (a
            // FormatException) fails the call with recipients and attachments untouched.
            var attachments = GetBase64Attachments(body, out var modifiedText);

            foreach (var mail in mailTo)
            {
                MailMessage.To.Add(mail);
            }

            MailMessage.IsBodyHtml = isBodyHtml;
            
            MailMessage.Body = modifiedText;
            MailMessage.Subject = subject;
            // Sender is always the configured FromEmail, even when the constructor's mailFrom
            // changed From.
            MailMessage.Sender = new MailAddress(SmtpConfig.FromEmail);

            // Disposing the previous send's attachments releases their streams before the
            // collection is emptied.
            foreach (var previous in MailMessage.Attachments) previous.Dispose();
            MailMessage.Attachments.Clear();
            foreach (var attachment in attachments)
            {
                MailMessage.Attachments.Add(attachment);
            }

            // SecurityProtocol is a static ServicePointManager setting, so this changes every
            // connection in the process, not only this client.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls |
                                                  SecurityProtocolType.Tls11 |
                                                  SecurityProtocolType.Tls12;
            Client.Send(MailMessage);
        }
        catch (Exception e)
        {
            return e;
        }

        return null;
    }

    /// <summary>
    /// Each quoted data URI becomes an inline attachment named file{n}.{subtype} with ContentId
    /// file{n}, numbered from 0 in match order. For example, src="data:image/png;base64,AAAA"
    /// yields attachment file0.png and the text src=cid:file0, since the quotes are part of the
    /// match and are replaced too.
    /// </summary>
    private static IEnumerable<Attachment> GetBase64Attachments(string text, out string modifiedText)
    {
        modifiedText = text;

        var attachments = new List<Attachment>();
        // The lazy groups stop at the first closing quote: group 1 is the image subtype and group
        // 2 the base64 payload.
        var base64Regex = new Regex(@"""data:image\/(.*?);base64,(.*?)""");
        var matches = base64Regex.Matches(text);

        if (matches.Count <= 0)
        {
            return attachments;
        }

        var id = 0;
        foreach (Match match in matches)
        {
            if (match.Groups.Count < 2)
            {
                continue;
            }

            var stream = new MemoryStream(Convert.FromBase64String(match.Groups[2].Value));
            var fileName = $"file{id}";
            var attachment = new Attachment(stream, fileName + "." + match.Groups[1].Value)
            {
                ContentDisposition =
                {
                    Inline = true
                },
                ContentId = fileName
            };
            attachments.Add(attachment);
            
            modifiedText = modifiedText.Replace(match.Groups[0].Value, "cid:" + fileName);
            id += 1;
        }

        return attachments;
    }

    /// <summary>
    /// Returns null without sending when mailTo is null, and null after a successful send.
    /// Otherwise it returns the exception, after writing it to the console as JSON.
    /// </summary>
    public Exception? SendEmail(IEnumerable<string> mailTo, string subject, string templatePath,
        string executingAssemblyPath, int brandId, Dictionary<string, string>? vars = null)
    {
        if (mailTo == null) return null;
        try
        {
            foreach (var mail in mailTo)
            {
                MailMessage.To.Add(mail);
            }
            
            MailMessage.IsBodyHtml = true;
            MailMessage.Body = BuildTemplate(templatePath, vars);
            // This is assigned after BuildTemplate, so the subject argument replaces any <title>
            // text the template set.
            MailMessage.Subject = subject;

            // The path is {executingAssemblyPath}/HtmlTemplates/mail_logo_{brandId}.png; for
            // example, brandId 3 gives mail_logo_3.png. The template can show it as cid:logo. A
            // missing file throws here, before the old attachments are disposed.
            var attachment = new Attachment(Path.Combine(executingAssemblyPath, "HtmlTemplates",
                $"mail_logo_{brandId}.png"))
            {
                ContentDisposition =
                {
                    Inline = true
                },
                ContentId = "logo"
            };
            foreach (var previous in MailMessage.Attachments) previous.Dispose();
            MailMessage.Attachments.Clear();
            MailMessage.Attachments.Add(attachment);
            
            Client.Send(MailMessage);
        }
        catch (Exception e)
        {
            Console.WriteLine(JsonConvert.SerializeObject(e));
            return e;
        }

        return null;
    }

    public void ClearMailMessageToQueue()
    {
        MailMessage.To.Clear();
    }

    private string BuildTemplate(string templatePath, Dictionary<string, string>? vars)
    {
        var template = File.ReadAllText(templatePath);
        var startTitleTagIndex = template.IndexOf("<title>", StringComparison.Ordinal);
        var endTitleTagIndex = template.IndexOf("</title>", StringComparison.Ordinal);
        if (startTitleTagIndex < endTitleTagIndex && startTitleTagIndex > -1)
        {
            // 7 is the length of "<title>". For "<title>Hi</title>", start becomes 0+7=7 and end
            // is 9, so Substring(7, 2) gives "Hi".
            startTitleTagIndex += 7;
            
            MailMessage.Subject = template.Substring(startTitleTagIndex, endTitleTagIndex - startTitleTagIndex);
        }

        if (vars == null) return template;
        foreach (var (key, value) in vars)
        {
            // Keys are wrapped in percent signs, so {"name": "Ann"} turns %name% into Ann. Each
            // replacement works on the result of the previous one, in dictionary order.
            template = template.Replace($"%{key}%", value);
        }

        return template;
    }

    /// <summary>
    /// An empty or malformed address fails inside MailAddressCollection.Add and comes back as the
    /// returned exception.
    /// </summary>
    public Exception? SendEmail(string mailTo, string subject, string templatePath, string executingAssemblyPath, int brandId,
        Dictionary<string, string>? vars = null)
    {
        var tos = new List<string>() { mailTo };
        return SendEmail(tos, subject, templatePath, executingAssemblyPath, brandId, vars);
    }

    /// <summary>
    /// Walks the SMTP dialogue over a raw connection, switched to TLS after STARTTLS before the
    /// login is sent. Any reply code other than the expected one prints the server's last message
    /// and returns false.
    /// </summary>
    public bool IsValidCredentials()
    {
        var smtpConnector = new SmtpConnectorWithoutSsl(SmtpConfig.SmtpHost, SmtpConfig.SmtpPort);
        
        // 220 is the server-ready reply, 250 accepts EHLO, 334 is an AUTH LOGIN prompt and 235
        // means authentication succeeded.
        if (!smtpConnector.CheckResponse(220))
        {
            Console.WriteLine(smtpConnector.LastMessage());
            return false;
        }
        
        smtpConnector.SendData("EHLO " + Dns.GetHostName() + "\r\n");
        if (!smtpConnector.CheckResponse(250))
        {
            Console.WriteLine(smtpConnector.LastMessage());
            return false;
        }
        
        smtpConnector.SendData("STARTTLS\r\n");
        if (!smtpConnector.CheckResponse(220))
        {
            Console.WriteLine(smtpConnector.LastMessage());
            return false;
        }

        // The server forgets the greeting once TLS is up, so it is sent again.
        smtpConnector.StartTls();
        smtpConnector.SendData("EHLO " + Dns.GetHostName() + "\r\n");
        if (!smtpConnector.CheckResponse(250))
        {
            Console.WriteLine(smtpConnector.LastMessage());
            return false;
        }

        smtpConnector.SendData("AUTH LOGIN\r\n");
        if (!smtpConnector.CheckResponse(334))
        {
            Console.WriteLine(smtpConnector.LastMessage());
            return false;
        }

        // AUTH LOGIN sends the username and then the password, each as a Base64 line of UTF-8
        // bytes. A null value is sent as an empty line.
        smtpConnector.SendData(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(SmtpConfig.SmtpUsername ?? "")) + "\r\n");
        if (!smtpConnector.CheckResponse(334))
        {
            Console.WriteLine(smtpConnector.LastMessage());
            return false;
        }
        
        smtpConnector.SendData(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(SmtpConfig.SmtpPassword ?? "")) + "\r\n");
        if (!smtpConnector.CheckResponse(235))
        {
            Console.WriteLine(smtpConnector.LastMessage());
            return false;
        }
        
        return true;
    }
    
    /// <summary>
    /// Encoding.ASCII replaces each non-ASCII character with '?' first, so "é" encodes to "Pw==".
    /// </summary>
    public string toBase64(string str)
    {
        var textBytes = Encoding.ASCII.GetBytes(str);
        return Convert.ToBase64String(textBytes);
    }
}

/// <summary>
/// SmtpPort and EnableSSL reach SmtpClient only when both the username and the password are set,
/// while IsValidCredentials always uses SmtpPort.
/// </summary>
public class SMTPSettingsEntity
{
    public int SmtpPort { get; set; }
    public string? SmtpHost { get; set; }

    public string FromEmail { get; set; }

    public string? SmtpUsername { get; set; }
    public string? SmtpPassword { get; set; }

    public bool EnableSSL { get; set; }
}
