/*
 * Supplies the current time as a UTC DateTimeOffset.
 */
namespace SoldaFen.Application.Abstractions;

public interface IClock
{
    DateTimeOffset UtcNow { get; }
}
