/*
 * Immutable record pairing one source's kind text with its month and day counts.
 */
namespace SoldaFen.Contracts;

public sealed record EntitlementSourceResponse(string Kind, int Months, int Days);
