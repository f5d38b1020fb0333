using Microsoft.Extensions.Logging;
using SoldaFen.Application.Abstractions;

namespace SoldaFen.Infrastructure.Security;

/// <summary>Writes account security events to the log; it never throws.</summary>
public sealed class LoggingSecurityMonitor(ILogger<LoggingSecurityMonitor> logger) : IAccountSecurityMonitor
{
    public void Event(string name)
    {
        try { logger.LogWarning("Account security event: {Event}", name); }
        catch (Exception) { }
    }
}
