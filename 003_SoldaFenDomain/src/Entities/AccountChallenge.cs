/*
 * Holds persisted state for account flows as plain settable records: challenges with hashed
 * target, actor and secret, expiry and attempt counts; recovery-code digests tied to a user;
 * records of one batch account creation by operator and operation; and outbox rows that track mail
 * delivery for a challenge with attempt, next-attempt and lease times. SoftwareCategory, also
 * here, differs by keeping private setters, so its state changes only through its constructors,
 * Update and SetContentType.
 */
using SoldaFen.Domain.Enums;

namespace SoldaFen.Domain.Entities;

public sealed class AccountChallenge : EntityBase
{
    public string Purpose { get; set; } = "";
    public string Context { get; set; } = "";
    public string TargetHash { get; set; } = "";
    public long Created { get; set; }
    public long Expires { get; set; }
    public int Attempts { get; set; }
    public bool Eligible { get; set; }
    public bool Consumed { get; set; }
    public Guid? UserId { get; set; }
    public long UserVersion { get; set; }
    public string ActorHash { get; set; } = "";
    public string SecretHash { get; set; } = "";
    public string Language { get; set; } = "zh-CN";
    public string Delivery { get; set; } = "pending";
    public string? Email { get; set; }
    public long Revision { get; set; }
}

public sealed class AccountRecoveryCode : EntityBase
{
    public Guid UserId { get; set; }
    public string Digest { get; set; } = "";
    public bool Consumed { get; set; }
    public long Revision { get; set; }
}

public sealed class AccountCreationBatch : EntityBase
{
    public Guid OperatorId { get; set; }
    public Guid OperationId { get; set; }
    public string RequestDigest { get; set; } = "";
    public long Created { get; set; }
    /// <summary>
    /// Holds the created user ids as JSON text and starts as an empty JSON array rather than an
    /// empty string.
    /// </summary>
    public string UserIdsJson { get; set; } = "[]";
}

public sealed class AccountMailOutbox : EntityBase
{
    public Guid ChallengeId { get; set; }
    public string? ProtectedPayload { get; set; }
    public long NextAttempt { get; set; }
    public long LeaseUntil { get; set; }
    public int Attempts { get; set; }
    public bool Completed { get; set; }
    public long Revision { get; set; }
}

public sealed class SoftwareCategory : EntityBase
{
    public string Name { get; private set; } = string.Empty;
    public Guid? ParentId { get; private set; }
    public int SortOrder { get; private set; }
    public bool IsVisible { get; private set; }

    public ContentType ContentType { get; private set; }

    /// <summary>
    /// The parameterless constructor stays private, so outside code must supply a name through the
    /// public one.
    /// </summary>
    private SoftwareCategory() { }

    /// <summary>
    /// Trims the name and makes the category visible, while ContentType keeps its enum default
    /// until SetContentType is called.
    /// </summary>
    public SoftwareCategory(string name, Guid? parentId = null, int sortOrder = 0)
    {
        Name = name.Trim();
        ParentId = parentId;
        SortOrder = sortOrder;
        IsVisible = true;
    }

    public void SetContentType(ContentType type) => ContentType = type;

    public void Update(string name, Guid? parentId, int sortOrder, bool isVisible)
    {
        Name = name.Trim();
        ParentId = parentId;
        SortOrder = sortOrder;
        IsVisible = isVisible;
    }
}
