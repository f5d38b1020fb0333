/*
 * Reports an account security event identified only by its name.
 */
namespace SoldaFen.Application.Abstractions;
public interface IAccountSecurityMonitor
{
    void Event(string name);
}
