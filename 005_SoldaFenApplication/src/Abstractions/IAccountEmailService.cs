/*
 * Immutable records for an account email carrying its code and language, and for a delivery
 * outcome.
 */
namespace SoldaFen.Application.Abstractions;
public sealed record AccountEmail(string Recipient, string Purpose, string Code, string Language, Guid? ChallengeId = null, bool CanSend = true);
public sealed record EmailDeliveryResult(bool Accepted, string State);
