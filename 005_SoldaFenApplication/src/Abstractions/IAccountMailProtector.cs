/*
 * Turns an account email into a string payload and back again.
 */
namespace SoldaFen.Application.Abstractions;
public interface IAccountMailProtector
{
    string Protect(AccountEmail message);
    AccountEmail Unprotect(string payload);
}
