/*
 * Handles user feedback on catalog applications: users submit it and attach images, owners and
 * admins read it, and admins review it and may grant subscription months as a reward. Submission
 * and review run inside the data session's transaction wrapper. Attaching an image writes to
 * object storage before the database, and deletes the stored object if the save fails. Every
 * public method first resolves the acting user through RequireActiveUser, directly or through the
 * subscriber and admin checks. Responses are built by ToResponse, which loads each item's
 * attachments from the session.
 */
using SoldaFen.Application.Abstractions;
using SoldaFen.Application.Common;
using SoldaFen.Contracts;
using SoldaFen.Domain.Entities;
using SoldaFen.Domain.Enums;
using System.Security.Cryptography;

namespace SoldaFen.Application.Services;

public sealed class FeedbackService(ISoldaFenDataSession data, IClock clock, SubscriptionService subscriptions,
    IStorageProvider storage, CatalogService catalog)
{
    /// <summary>
    /// Caps how many attachments one feedback item can have; the count check rejects a fourth
    /// upload.
    /// </summary>
    private const int MaxAttachments = 3;
    /// <summary>
    /// Upload limit in bytes (5,242,880), checked against both the declared size and the bytes
    /// actually read.
    /// </summary>
    private const int MaxAttachmentBytes = 5 * 1024 * 1024;
    public Task<FeedbackResponse> SubmitAsync(Guid userId, SubmitFeedbackRequest request, CancellationToken ct = default) =>
        data.ExecuteInTransactionAsync(async token =>
        {
            // Only an active account is required here; the subscription check waits until after
            // the replay lookup, so a retry of an already stored submission still succeeds.
            RequireActiveUser(userId);
            if (string.IsNullOrWhiteSpace(request.ApplicationVersion) || request.ApplicationVersion.Length > 64 ||
                string.IsNullOrWhiteSpace(request.Title) || request.Title.Trim().Length > 200 ||
                string.IsNullOrWhiteSpace(request.Content) || request.Content.Trim().Length > 10_000 ||
                string.IsNullOrWhiteSpace(request.IdempotencyKey) || request.IdempotencyKey.Length > 128)
            {
                throw new ValidationException("Invalid feedback version, title, content or idempotency key.");
            }
            // The key is stored trimmed, so " abc" and "abc" from the same user count as the same
            // submission.
            var key = request.IdempotencyKey.Trim();
            var existing = data.Feedback.SingleOrDefault(x => x.UserId == userId && x.IdempotencyKey == key);
            if (existing is not null)
            {
                // A replay must carry the same application, version, title and content after
                // trimming; otherwise the key is treated as reused for different content.
                if (existing.ApplicationId != request.ApplicationId ||
                    existing.ApplicationVersion != request.ApplicationVersion.Trim() ||
                    existing.Title != request.Title.Trim() ||
                    existing.Content != request.Content.Trim())
                {
                    throw new ConflictException("Feedback idempotency key was reused for different content.");
                }
                return ToResponse(existing);
            }
            RequireActiveSubscriber(userId);
            // Called only for its checks; a missing or unusable application throws there and
            // nothing is added.
            await catalog.GetApplicationAsync(request.ApplicationId, true, token);
            var feedback = new Feedback(userId, request.ApplicationId, request.ApplicationVersion.Trim(), request.Title,
                request.Content, clock.UtcNow, key);
            data.Add(feedback);
            await data.SaveChangesAsync(token);
            return ToResponse(feedback);
        }, ct);

    public Task<IReadOnlyList<FeedbackResponse>> GetMineAsync(Guid userId, CancellationToken ct = default)
    {
        RequireActiveUser(userId);
        // ToList runs the query first, so ToResponse, which issues its own attachment query for
        // each item, runs in memory.
        return Task.FromResult<IReadOnlyList<FeedbackResponse>>(data.Feedback.Where(x => x.UserId == userId)
            .OrderByDescending(x => x.CreatedAtUtc).ToList().Select(x => ToResponse(x)).ToList());
    }

    /// <summary>
    /// Every user's feedback, newest first, for an active admin. skip must be 0 or more and take
    /// 1-100.
    /// </summary>
    public Task<IReadOnlyList<FeedbackResponse>> GetAdminListAsync(Guid adminId, int skip = 0, int take = 50, CancellationToken ct = default)
    {
        RequireAdmin(adminId);
        // For example, skip 0 with take 0 or 101 is rejected, and so is skip -1 with take 50.
        if (skip < 0 || take is < 1 or > 100) throw new ValidationException("Page must contain 1-100 records.");
        return Task.FromResult<IReadOnlyList<FeedbackResponse>>(data.Feedback.OrderByDescending(x => x.CreatedAtUtc).Skip(skip).Take(take)
            .ToList().Select(x => ToResponse(x)).ToList());
    }

    public Task<FeedbackResponse> GetAsync(Guid actorId, Guid feedbackId, CancellationToken ct = default)
    {
        var actor = RequireActiveUser(actorId);
        var feedback = data.Feedback.SingleOrDefault(x => x.Id == feedbackId) ?? throw new NotFoundException("Feedback not found.");
        // Owners see their own feedback; Admin and SuperAdmin see anyone's.
        if (feedback.UserId != actorId && actor.PermissionLevel is not (PermissionLevel.Admin or PermissionLevel.SuperAdmin))
        {
            throw new ForbiddenException("Feedback belongs to another user.");
        }
        return Task.FromResult(ToResponse(feedback));
    }

    public Task<FeedbackResponse> ReviewAsync(Guid adminId, Guid feedbackId, ReviewFeedbackRequest request,
        CancellationToken ct = default) =>
        data.ExecuteInTransactionAsync(async token =>
        {
            RequireAdmin(adminId);
            // Status must be a defined value other than Submitted, so review always moves an item
            // out of Submitted. A null RewardMonths or AdminComment passes these range checks
            // because comparisons on null are false.
            if (!Enum.IsDefined((FeedbackStatus)request.Status) || request.Status == (int)FeedbackStatus.Submitted ||
                request.AdminComment?.Length > 4_000 ||
                request.RewardMonths is < 1 or > 120)
            {
                throw new ValidationException("Invalid feedback review.");
            }
            var feedback = data.Feedback.SingleOrDefault(x => x.Id == feedbackId) ?? throw new NotFoundException("Feedback not found.");
            var targetStatus = (FeedbackStatus)request.Status;
            if (request.RewardMonths is not null &&
                targetStatus is not (FeedbackStatus.Accepted or FeedbackStatus.PartiallyAccepted))
            {
                throw new ValidationException("Rewards require accepted or partially accepted feedback.");
            }
            // A missing settings row makes the minimum 1. With a minimum of 3, a reward of 2 is
            // rejected.
            if (request.RewardMonths is not null &&
                request.RewardMonths.Value < (data.Settings.SingleOrDefault()?.MinFeedbackRewardMonths ?? 1))
            {
                throw new ValidationException("Reward is below the configured minimum.");
            }
            // An already rewarded item with a reward request is treated as a replay: matching
            // status, months and trimmed comment return the current state unchanged, and any
            // difference is a conflict.
            if (feedback.RewardMonths is not null && request.RewardMonths is not null)
            {
                if (feedback.RewardMonths != request.RewardMonths.Value ||
                    feedback.Status != targetStatus ||
                    feedback.AdminComment != request.AdminComment?.Trim())
                {
                    throw new ConflictException("Feedback was already rewarded with different review details.");
                }
                return ToResponse(feedback);
            }
            // Kept before Review changes the status, so the audit entry can record both the old
            // and new values.
            var originalStatus = feedback.Status;
            try
            {
                feedback.Review(targetStatus, request.AdminComment?.Trim(), adminId, clock.UtcNow);
            }
            catch (InvalidOperationException ex)
            {
                // State-transition errors from the entity surface as conflicts rather than server
                // errors.
                throw new ConflictException(ex.Message);
            }
            if (request.RewardMonths is int months)
            {
                // The reference string comes from the feedback id, so it is the same on every call
                // for this item. The extension is applied before MarkRewarded records the months
                // on the feedback.
                await subscriptions.ApplyExtensionAsync(adminId, feedback.UserId, months,
                    SubscriptionLedgerType.FeedbackReward, $"feedback-reward:{feedback.Id:N}", "Feedback reward", null,
                    feedback.Id, token);
                feedback.MarkRewarded(months, adminId, clock.UtcNow);
            }
            // Old and new statuses are stored as JSON-serialized enum values, together with the
            // untrimmed admin comment.
            data.Add(new AdminAuditLog(adminId, "FeedbackReviewed", "Feedback", feedback.Id.ToString(),
                System.Text.Json.JsonSerializer.Serialize(originalStatus),
                System.Text.Json.JsonSerializer.Serialize(targetStatus),
                request.AdminComment, clock.UtcNow));
            await data.SaveChangesAsync(token);
            return ToResponse(feedback);
        }, ct);

    public async Task<FeedbackAttachmentResponse> AddAttachmentAsync(Guid userId, Guid feedbackId, Stream source,
        string mimeType, long size, CancellationToken ct = default)
    {
        // Requires an active subscription and ownership. Other users' items are reported as not
        // found rather than forbidden.
        RequireActiveSubscriber(userId);
        var feedback = data.Feedback.SingleOrDefault(x => x.Id == feedbackId && x.UserId == userId) ??
            throw new NotFoundException("Feedback not found.");
        // Attachments are accepted only while the item is still Submitted, so reviewed feedback is
        // frozen.
        if (feedback.Status != FeedbackStatus.Submitted ||
            data.FeedbackAttachments.Count(x => x.FeedbackId == feedbackId) >= MaxAttachments)
        {
            throw new ConflictException("Feedback cannot accept more attachments.");
        }
        // The declared size and MIME type are checked before any bytes are read.
        if (size is < 1 or > MaxAttachmentBytes || mimeType is not ("image/png" or "image/jpeg" or "image/webp"))
        {
            throw new ValidationException("Only PNG, JPEG or WebP images up to 5 MB are accepted.");
        }
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        // Reads in 80 KB chunks and checks the running total before each write. For example,
        // 5,242,000 buffered plus a 1,000-byte chunk exceeds 5,242,880 and is rejected, so a
        // stream that lies about its size cannot grow the buffer past the limit.
        while ((read = await source.ReadAsync(chunk, ct)) > 0)
        {
            if (buffer.Length + read > MaxAttachmentBytes)
            {
                throw new ValidationException("Attachment is too large.");
            }
            await buffer.WriteAsync(chunk.AsMemory(0, read), ct);
        }
        // GetBuffer can be longer than the data written, so it is sliced to Length. The bytes read
        // must equal the declared size, and the leading bytes must match the claimed type.
        if (buffer.Length != size || !MatchesSignature(buffer.GetBuffer().AsSpan(0, (int)buffer.Length), mimeType))
        {
            throw new ValidationException("Attachment size or image signature is invalid.");
        }
        // A lowercase hex SHA-256 of the bytes is passed to storage along with the size.
        var sha256 = Convert.ToHexString(SHA256.HashData(buffer.GetBuffer().AsSpan(0, (int)buffer.Length))).ToLowerInvariant();
        // A fresh GUID in the object key keeps repeated uploads to the same feedback from
        // colliding.
        var attachment = new FeedbackAttachment(feedbackId, $"feedback/{feedbackId:N}/{Guid.NewGuid():N}", mimeType, size);
        // Rewinds the buffer so storage reads from the first byte.
        buffer.Position = 0;
        await storage.StoreVerifiedAsync(attachment.ObjectKey, buffer, size, sha256, ct);
        try
        {
            data.Add(attachment);
            await data.SaveChangesAsync(ct);
        }
        catch
        {
            // Removes the already stored object so a failed save leaves no unreferenced file.
            // CancellationToken.None keeps a cancelled request from skipping this cleanup.
            await storage.DeleteAsync(attachment.ObjectKey, CancellationToken.None);
            throw;
        }
        return new FeedbackAttachmentResponse(attachment.Id, attachment.MimeType, attachment.Size);
    }

    public async Task<(Stream Stream, string MimeType)> OpenAttachmentAsync(Guid actorId, Guid attachmentId, CancellationToken ct = default)
    {
        var actor = RequireActiveUser(actorId);
        var attachment = data.FeedbackAttachments.SingleOrDefault(x => x.Id == attachmentId) ??
            throw new NotFoundException("Attachment not found.");
        // Single throws if the parent feedback row is missing.
        var owner = data.Feedback.Single(x => x.Id == attachment.FeedbackId).UserId;
        if (owner != actorId && actor.PermissionLevel is not (PermissionLevel.Admin or PermissionLevel.SuperAdmin))
        {
            throw new ForbiddenException("Attachment belongs to another user.");
        }
        // The caller receives the storage stream together with the stored MIME type.
        return (await storage.OpenReadAsync(attachment.ObjectKey, ct), attachment.MimeType);
    }

    /// <summary>
    /// Missing and inactive users are both rejected as forbidden, and the loaded user is returned
    /// for permission checks.
    /// </summary>
    private SoldaFen.Domain.Entities.User RequireActiveUser(Guid userId)
    {
        var user = data.Users.SingleOrDefault(x => x.Id == userId) ??
            throw new ForbiddenException("User not found.");
        if (user.Status != UserStatus.Active)
        {
            throw new ForbiddenException("Active account required.");
        }
        return user;
    }
    private void RequireActiveSubscriber(Guid userId)
    {
        // The active-user check runs first, and the entitlement decision is left to
        // EntitlementService.CanUse.
        if (!new EntitlementService(data, clock).CanUse(RequireActiveUser(userId)))
        {
            throw new ForbiddenException("Active subscription required.");
        }
    }
    private void RequireAdmin(Guid userId)
    {
        if (RequireActiveUser(userId).PermissionLevel is not (PermissionLevel.Admin or PermissionLevel.SuperAdmin))
        {
            throw new ForbiddenException("Admin permission required.");
        }
    }
    /// <summary>
    /// Without knownAttachments, each call queries the session for that feedback's attachments.
    /// </summary>
    private FeedbackResponse ToResponse(Feedback feedback, IReadOnlyList<FeedbackAttachment>? knownAttachments = null) =>
        new(feedback.Id, feedback.UserId, feedback.ApplicationId, feedback.ApplicationVersion, feedback.Title,
        feedback.Content, (int)feedback.Status, feedback.RewardMonths, feedback.AdminComment, feedback.ReviewedBy,
        feedback.ReviewedAtUtc, feedback.CreatedAtUtc, (knownAttachments ?? data.FeedbackAttachments.Where(x => x.FeedbackId == feedback.Id).ToList()).Select(x => new FeedbackAttachmentResponse(x.Id, x.MimeType, x.Size)).ToList());

    /// <summary>
    /// Compares leading bytes with each format's fixed signature. WebP needs at least 12 bytes,
    /// with RIFF at offset 0 and WEBP at offset 8. Any other MIME type fails.
    /// </summary>
    private static bool MatchesSignature(ReadOnlySpan<byte> bytes, string mime) => mime switch
    {
        "image/png" => bytes.Length >= 8 && bytes[..8].SequenceEqual((ReadOnlySpan<byte>)[137, 80, 78, 71, 13, 10, 26, 10]),
        "image/jpeg" => bytes.Length >= 3 && bytes[0] == 0xff && bytes[1] == 0xd8 && bytes[2] == 0xff,
        "image/webp" => bytes.Length >= 12 && bytes[..4].SequenceEqual("RIFF"u8) && bytes[8..12].SequenceEqual("WEBP"u8),
        _ => false
    };
}
