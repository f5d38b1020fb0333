namespace SoldaFen.Contracts;

public enum PublicRegistrationMode
{
    /// <summary>
    /// Closed comes first, so a default or unset value means closed.
    /// </summary>
    Closed,
    Email,
    Password
}

public sealed record ChangePermissionRequest(int PermissionLevel);
