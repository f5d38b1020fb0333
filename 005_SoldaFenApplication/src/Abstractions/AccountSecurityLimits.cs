/*
 * Holds hourly email sending caps, defaulting to 500 overall and 30 per actor.
 */
using SoldaFen.Domain.Entities;
namespace SoldaFen.Application.Abstractions;

public sealed class AccountSecurityLimits
{
    public int GlobalEmailsPerHour { get; set; }=500;
    public int ActorEmailsPerHour { get; set; }=30;
}
