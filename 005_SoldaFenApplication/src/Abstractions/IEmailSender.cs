/*
 * Sends an account email asynchronously and returns its delivery result; cancellation is optional.
 */
namespace SoldaFen.Application.Abstractions;
public interface IEmailSender
{
    System.Threading.Tasks.Task<EmailDeliveryResult> SendAsync(AccountEmail message, System.Threading.CancellationToken cancellationToken = default);
}
