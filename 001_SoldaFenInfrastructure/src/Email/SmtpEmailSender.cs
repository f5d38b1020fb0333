using System.Net;
using System.Net.Mail;
using SoldaFen.Application.Abstractions;
using SoldaFen.Common;

namespace SoldaFen.Infrastructure.Email;

/// <summary>
/// Settings of the account mail: an SMTP host, or a pickup folder into which each mail is written
/// as a file instead of being sent.
/// </summary>
public sealed class EmailSettings
{
    public string From { get; set; } = "no-reply@soldafen.local";
    public string? Host { get; set; }
    public int Port { get; set; } = 587;
    public bool EnableSsl { get; set; } = true;
    public string? Username { get; set; }
    public string? Password { get; set; }
    public string? PickupDirectory { get; set; }
}

/// <summary>
/// Sends account mail through System.Net.Mail. A mail that may not be sent (CanSend false) is not
/// sent, and the answer is the same as if it had been. A pickup folder answers captured_test_only;
/// with neither host nor folder the answer is unavailable.
/// </summary>
public sealed class SmtpEmailSender(EmailSettings settings) : IEmailSender
{
    public async Task<EmailDeliveryResult> SendAsync(AccountEmail message, CancellationToken cancellationToken = default)
    {
        var pickup = !string.IsNullOrWhiteSpace(settings.PickupDirectory);
        if (!pickup && string.IsNullOrWhiteSpace(settings.Host)) return new(false, "unavailable");
        var accepted = new EmailDeliveryResult(true, pickup ? "captured_test_only" : "provider_accepted");
        if (!message.CanSend) return accepted;
        using var mail = new MailMessage(settings.From, message.Recipient, UiLanguage.Text("SoldaFen account security", message.Language), Body(message));
        using var client = pickup
            ? new SmtpClient { DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory, PickupDirectoryLocation = Directory.CreateDirectory(settings.PickupDirectory!).FullName }
            : new SmtpClient(settings.Host, settings.Port) { EnableSsl = settings.EnableSsl, Credentials = settings.Username is null ? null : new NetworkCredential(settings.Username, settings.Password) };
        try
        {
            await client.SendMailAsync(mail, cancellationToken);
            return accepted;
        }
        catch (SmtpException)
        {
            return new(false, "failed");
        }
    }

    private static string Body(AccountEmail message) => message.Purpose == "security_notice"
        ? UiLanguage.Text("The security settings of your SoldaFen account were changed. If this was not you, reset your password.", message.Language)
        : UiLanguage.Text("Your SoldaFen verification code is:", message.Language) + " " + message.Code + "\n" +
          UiLanguage.Text("The code expires in 15 minutes. If you did not ask for it, ignore this mail.", message.Language);
}
