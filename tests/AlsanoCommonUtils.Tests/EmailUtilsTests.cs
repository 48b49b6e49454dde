using System.Net;
using Alsano.CommonUtils.Misc;
using netDumbster.smtp;

namespace Alsano.CommonUtils.Tests;

public sealed class EmailUtilsTests : IDisposable
{
    private readonly SimpleSmtpServer _server = Configuration.Configure().WithAddress(IPAddress.Loopback).WithRandomPort().Build();
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

    private EmailUtils NewEmailUtils() => new(new SMTPSettingsEntity
    {
        SmtpHost = "127.0.0.1", SmtpPort = _server.Configuration.Port, FromEmail = "from@example.com",
        SmtpUsername = "user", SmtpPassword = "secret",
    });

    public void Dispose()
    {
        _server.Stop();
        Directory.Delete(_folder, true);
    }

    [Fact]
    public void SendRawHtmlEmailTurnsInlineImagesIntoCidAttachments()
    {
        var error = NewEmailUtils().SendRawHtmlEmail(new[] { "a@example.com", "b@example.com" }, "Report",
            "<p>hi</p><img src=\"data:image/png;base64,iVBORw0KGgo=\">");

        Assert.Null(error);
        var mail = Assert.Single(_server.ReceivedEmail);
        Assert.Equal("Report", mail.Subject);
        Assert.Equal(new[] { "a@example.com", "b@example.com" }, mail.ToAddresses.Select(to => to.Address));
        Assert.Contains(mail.MessageParts, part => part.BodyData == "<p>hi</p><img src=cid:file0>");
        Assert.Contains("Content-ID: <file0>", mail.Data);
    }

    [Fact]
    public void SendEmailFillsTheTemplateAndAttachesTheBrandLogo()
    {
        var template = Path.Combine(_folder, "welcome.html");
        File.WriteAllText(template, "<html><head><title>From template</title></head><body>Hello %name%</body></html>");
        Directory.CreateDirectory(Path.Combine(_folder, "HtmlTemplates"));
        File.WriteAllBytes(Path.Combine(_folder, "HtmlTemplates", "mail_logo_7.png"), new byte[] { 1, 2, 3 });
        var email = NewEmailUtils();

        Assert.Null(email.SendEmail("a@example.com", "Welcome", template, _folder, 7, new() { ["name"] = "Dana" }));
        email.ClearMailMessageToQueue();
        Assert.Null(email.SendEmail(new[] { "b@example.com" }, "Again", template, _folder, 7));
        var missingLogo = email.SendEmail(new[] { "c@example.com" }, "Again", template, _folder, 8);

        Assert.IsType<FileNotFoundException>(missingLogo);
        var first = Assert.Single(_server.ReceivedEmail, mail => mail.Subject == "Welcome");
        var second = Assert.Single(_server.ReceivedEmail, mail => mail.Subject == "Again");
        Assert.Contains(first.MessageParts, part => part.BodyData.Contains("Hello Dana"));
        Assert.Contains("Content-ID: <logo>", first.Data);
        Assert.Equal("b@example.com", Assert.Single(second.ToAddresses).Address);
        Assert.Single(second.MessageParts, part => part.HeaderData.Contains("mail_logo_7.png"));
        Assert.Contains(second.MessageParts, part => part.BodyData.Contains("Hello %name%"));
    }

    [Fact]
    public void ToBase64EncodesAscii()
    {
        Assert.Equal("YWJj", NewEmailUtils().toBase64("abc"));
        Assert.Equal("Pw==", NewEmailUtils().toBase64("é"));
    }
}
