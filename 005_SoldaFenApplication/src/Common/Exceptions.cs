/*
 * Defines a message-only application exception base with sealed subtypes for not-found, conflict,
 * forbidden and validation failures; SubscriptionService throws these to show which rule rejected
 * a request.
 */
namespace SoldaFen.Application.Common;
public class AppException:Exception{public AppException(string message):base(message){}}
public sealed class NotFoundException : AppException { public NotFoundException(string message):base(message){}}
public sealed class ConflictException : AppException { public ConflictException(string message):base(message){}}
public sealed class ForbiddenException : AppException { public ForbiddenException(string message):base(message){}}
public sealed class ValidationException : AppException { public ValidationException(string message):base(message){}}
