using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using SoldaFen.Application.Abstractions;
using SoldaFen.Application.Common;
using SoldaFen.Application.Services;
using SoldaFen.Domain.Entities;
using SoldaFen.Domain.Enums;

namespace SoldaFen.Api;

/// <summary>No session, or one that is no longer valid: answered with 401.</summary>
public sealed class UnauthenticatedException(string message) : Exception(message);

/// <summary>Whether admin writes must carry an authenticator device code.</summary>
public sealed record ConsoleVerification(bool Enabled);

/// <summary>
/// Turns the application's exceptions into their status codes, with the English message as the
/// JSON body's title.
/// </summary>
public sealed class ErrorMiddleware(RequestDelegate next, ILogger<ErrorMiddleware> logger)
{
    public async Task InvokeAsync(HttpContext context)
    {
        try { await next(context); }
        catch (Exception ex) when (!context.Response.HasStarted && ex is not OperationCanceledException)
        {
            var (status, title) = ex switch
            {
                ValidationException or JsonException => (400, ex.Message),
                UnauthenticatedException => (401, ex.Message),
                ForbiddenException => (403, ex.Message),
                NotFoundException => (404, ex.Message),
                ConflictException => (409, ex.Message),
                BadHttpRequestException bad => (bad.StatusCode, "The request is invalid."),
                DbUpdateConcurrencyException => (409, "The record was changed by another request. Refresh and try again."),
                DbUpdateException { InnerException: PostgresException { SqlState: PostgresErrorCodes.UniqueViolation } } => (409, "The record already exists."),
                // The domain entities refuse invalid state changes with InvalidOperationException.
                InvalidOperationException when ex.TargetSite?.DeclaringType?.Assembly == typeof(User).Assembly => (409, ex.Message),
                _ => (500, "SoldaFen is unavailable. Try again later.")
            };
            if (status == 500) logger.LogError(ex, "Request failed");
            context.Response.Clear();
            context.Response.StatusCode = status;
            await context.Response.WriteAsJsonAsync(new { title, status });
        }
    }
}

/// <summary>
/// Reads the bearer token: a guest token is checked for its expiry, a user token is resolved
/// against the stored account. api/admin/ needs Admin or the owner, api/superadmin/ the owner;
/// while console verification is on, their writes also need a confirmed device's code.
/// </summary>
public sealed class CallerMiddleware(RequestDelegate next)
{
    public async Task InvokeAsync(HttpContext context, IAccessTokenService tokens, AuthenticatedUserService users, IClock clock,
        ConsoleVerification verification, AuthenticatorService authenticator)
    {
        var header = context.Request.Headers.Authorization.ToString();
        if (header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            TokenPrincipal principal;
            try { principal = tokens.Validate(header[7..].Trim()); }
            catch (ForbiddenException) { throw new UnauthenticatedException("Your session has expired. Sign in again."); }
            var resolved = principal.PermissionLevel == (int)PermissionLevel.Guest
                ? principal.ExpiresAtUtc > clock.UtcNow ? principal : null
                : users.Resolve(principal);
            context.Items[typeof(TokenPrincipal)] = resolved ?? throw new UnauthenticatedException("Your session has expired. Sign in again.");
        }
        var path = context.Request.Path.Value ?? "";
        var owner = path.StartsWith("/api/superadmin/", StringComparison.OrdinalIgnoreCase);
        if (owner || path.StartsWith("/api/admin/", StringComparison.OrdinalIgnoreCase))
        {
            var level = context.Caller()?.PermissionLevel ?? throw new UnauthenticatedException("Sign in to continue.");
            if (owner ? level != (int)PermissionLevel.SuperAdmin : level is not ((int)PermissionLevel.Admin or (int)PermissionLevel.SuperAdmin))
                throw new ForbiddenException(owner ? "System owner permission required." : "Active Admin permission required.");
            if (verification.Enabled && !HttpMethods.IsGet(context.Request.Method))
            {
                var headers = context.Request.Headers;
                if (!Guid.TryParse(headers["X-SoldaFen-Device-Id"], out var device) || !Guid.TryParse(headers["X-SoldaFen-Operation-Id"], out _))
                    throw new ForbiddenException("A valid authenticator code is required for this change.");
                await authenticator.VerifyConsoleAsync(context.Session().UserId, device, headers["X-SoldaFen-Code"].ToString(), context.RequestAborted);
            }
        }
        await next(context);
    }
}

public static class CallerExtensions
{
    public static TokenPrincipal? Caller(this HttpContext context) => context.Items[typeof(TokenPrincipal)] as TokenPrincipal;

    public static TokenPrincipal Session(this HttpContext context) => context.Caller() ?? throw new UnauthenticatedException("Sign in to continue.");

    /// <summary>The signed-in account's id; guests have none.</summary>
    public static Guid UserId(this HttpContext context) => context.Session() is { PermissionLevel: not (int)PermissionLevel.Guest } caller
        ? caller.UserId
        : throw new ForbiddenException("Sign in with an account to continue.");

    /// <summary>The rate-limit identity of the caller: its remote address.</summary>
    public static string Actor(this HttpContext context) => context.Connection.RemoteIpAddress?.ToString() ?? "unknown";

    public static async Task<IFormFile> FormFileAsync(this HttpRequest request, string name) =>
        request.HasFormContentType && (await request.ReadFormAsync()).Files.GetFile(name) is { } file
            ? file
            : throw new ValidationException($"Attach the file as multipart field '{name}'.");
}
