/*
 * Two payment providers with no external gateway: each CreateOrderAsync returns the order's own Id
 * as the provider reference in an already completed task, differing only in the provider type they
 * report.
 */
using SoldaFen.Application.Abstractions;
using SoldaFen.Domain.Entities;
using SoldaFen.Domain.Enums;

namespace SoldaFen.Infrastructure.Payments;

public sealed class BankTransferPaymentProvider : IPaymentProvider
{
    public PaymentProviderType ProviderType => PaymentProviderType.BankTransfer;

    public Task<string> CreateOrderAsync(PaymentOrder order, CancellationToken cancellationToken = default)
        => Task.FromResult(order.Id.ToString());
}

public sealed class AdminGrantPaymentProvider : IPaymentProvider
{
    public PaymentProviderType ProviderType => PaymentProviderType.AdminGrant;

    public Task<string> CreateOrderAsync(PaymentOrder order, CancellationToken cancellationToken = default)
        => Task.FromResult(order.Id.ToString());
}
