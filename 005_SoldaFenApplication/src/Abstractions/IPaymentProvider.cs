/*
 * Creates a payment order through one provider type and returns a string result asynchronously.
 */
using SoldaFen.Domain.Entities;
using SoldaFen.Domain.Enums;

namespace SoldaFen.Application.Abstractions;
public interface IPaymentProvider
{
    PaymentProviderType ProviderType { get; }
    Task<string> CreateOrderAsync(PaymentOrder order, CancellationToken cancellationToken = default);
}
