/*
 * Records one donation against an order; only code in this assembly can create it, stamping the
 * given time.
 */
namespace SoldaFen.Domain.Entities;

public sealed class DonationRecord : EntityBase
{
    private DonationRecord() { }

    internal DonationRecord(Guid orderId, DateTimeOffset now)
    {
        OrderId = orderId;
        CreatedAtUtc = now;
    }

    public Guid OrderId { get; private set; }
    public DateTimeOffset CreatedAtUtc { get; private set; }
}
