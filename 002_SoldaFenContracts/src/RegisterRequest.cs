/*
 * Immutable record holding the username and password sent to register.
 */
namespace SoldaFen.Contracts;

public sealed record RegisterRequest(string Username, string Password);
