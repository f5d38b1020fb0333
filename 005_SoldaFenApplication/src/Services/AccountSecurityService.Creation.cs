using System.Text.Json;
using SoldaFen.Application.Common;
using SoldaFen.Contracts;
using SoldaFen.Domain.Entities;

namespace SoldaFen.Application.Services;

public sealed partial class AccountSecurityService
{
    /// <summary>
    /// A batch is idempotent by the owner and its operation ID: the same rows again return the
    /// accounts created the first time, without their passwords; other rows under the same ID
    /// conflict. New accounts must change their password at first sign-in. A generated password
    /// is returned only in the first response.
    /// </summary>
    async Task<OwnerCreatedUsersResponse> CreateUsersInTransactionAsync(Guid owner, OwnerCreateUsersRequest request, string digest, CancellationToken ct)
    {
        var batch = data.AccountCreationBatches.SingleOrDefault(x => x.OperatorId == owner && x.OperationId == request.OperationId);
        if (batch is not null)
        {
            if (batch.RequestDigest != digest) throw new ConflictException("This operation ID was already used for a different batch.");
            var ids = JsonSerializer.Deserialize<Guid[]>(batch.UserIdsJson) ?? [];
            var existing = data.Users.Where(x => ids.Contains(x.Id)).ToDictionary(x => x.Id);
            return new(ids.Select(id => new OwnerCreatedUser(id, existing[id].Username, null)).ToArray(), true);
        }
        if (!PreviewUsers(owner, request).CanCreate) throw new ValidationException("Correct the rows shown in the preview before creating accounts.");
        var created = new List<OwnerCreatedUser>();
        foreach (var row in request.Rows)
        {
            var generated = string.IsNullOrEmpty(row.InitialPassword);
            var password = generated ? secrets.RandomToken() : row.InitialPassword!;
            var user = User.Create(row.Username, passwords.Hash(password), clock.UtcNow);
            user.SetPassword(user.PasswordHash, true, clock.UtcNow);
            if (!string.IsNullOrEmpty(row.Email)) user.SetEmail(AccountRules.Email(row.Email), false, clock.UtcNow);
            data.Add(user);
            if (row.GrantTrial) GrantTrial(user);
            data.Add(new AdminAuditLog(owner, "OwnerCreatedAccount", "User", user.Id.ToString(), null, user.Username, null, clock.UtcNow));
            created.Add(new(user.Id, user.Username, generated ? password : null));
        }
        data.Add(new AccountCreationBatch { OperatorId = owner, OperationId = request.OperationId, RequestDigest = digest, Created = Now, UserIdsJson = JsonSerializer.Serialize(created.Select(x => x.Id)) });
        _ = await data.SaveChangesAsync(ct);
        return new(created.ToArray(), false);
    }
}
