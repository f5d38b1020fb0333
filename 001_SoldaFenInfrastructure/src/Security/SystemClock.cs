using SoldaFen.Application.Abstractions;

namespace SoldaFen.Infrastructure.Security;

/// <summary>The machine's clock in UTC, offset 0.</summary>
public sealed class SystemClock : IClock
{
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}
