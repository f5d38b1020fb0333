/*
 * Gives every entity a fresh Guid Id unless an initializer sets one.
 */
namespace SoldaFen.Domain.Entities;

public abstract class EntityBase
{
    public Guid Id { get; protected init; } = Guid.NewGuid();
}
