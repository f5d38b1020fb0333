/*
 * Manages user reviews of catalog applications: posting and editing them, listing them publicly,
 * per user and for admins, and hiding or showing them. Users are looked up in the data session by
 * RequireActiveUser, and RequireAdmin builds on it. Writes go through the data session and are
 * committed with SaveChangesAsync, and every result is mapped through ToResponse.
 */
namespace SoldaFen.Application.Services;

using SoldaFen.Application.Abstractions;
using SoldaFen.Application.Common;
using SoldaFen.Contracts;
using SoldaFen.Domain.Entities;
using SoldaFen.Domain.Enums;

public sealed class ReviewService(ISoldaFenDataSession data, IClock clock, CatalogService catalog)
{
    /// <summary>
    /// Each user has at most one review per application, so a repeat call edits the existing review
    /// instead of adding a second one.
    /// </summary>
    public async Task<ReviewResponse> UpsertAsync(Guid userId, Guid applicationId, UpsertReviewRequest request, CancellationToken ct = default)
    {
        var user = RequireActiveUser(userId);
        // A fresh EntitlementService is built for each call from the same data session and clock.
        if (new EntitlementService(data, clock).CanUse(user) is false) throw new ForbiddenException("Active subscription required.");
        // The returned application is discarded, so only the call's checks or exceptions matter
        // here.
        await catalog.GetApplicationAsync(applicationId, true, ct, false);
        // The rating must lie between 1 and the chosen scale. Content length is measured after
        // trimming, so whitespace-only text is rejected.
        if (request.RatingScale is not (5 or 10) || request.Rating < 1 || request.Rating > request.RatingScale || string.IsNullOrWhiteSpace(request.Content) || request.Content.Trim().Length > 4000) throw new ValidationException("Select a score on the rating scale and enter 1-4000 characters.");
        int? ratingOutOfTen = request.RatingScale == 10 ? request.Rating : null;
        // Ten-point ratings are mapped onto five points by rounding up, for example 7 becomes
        // (7+1)/2 = 4, 10 becomes 5 and 1 becomes 1. The original score is kept in ratingOutOfTen.
        var rating = ratingOutOfTen.HasValue ? (request.Rating + 1) / 2 : request.Rating; var content = request.Content.Trim();
        var review = data.Reviews.SingleOrDefault(x => x.UserId == userId && x.ApplicationId == applicationId);
        // A new review is added and then updated right away, so the same Update call sets
        // ratingOutOfTen on both new and existing reviews.
        if (review is null) { review = new Review(userId, applicationId, rating, content, clock.UtcNow); data.Add(review); }
        review.Update(rating, ratingOutOfTen, content, clock.UtcNow);
        await data.SaveChangesAsync(ct); return ToResponse(review);
    }
    public async Task<IReadOnlyList<ReviewResponse>> GetForApplicationAsync(Guid applicationId, CancellationToken ct = default) => (await GetPublicReviewsAsync(applicationId, ct)).Reviews;

    public async Task<ApplicationReviewsResponse> GetPublicReviewsAsync(Guid applicationId, CancellationToken ct = default)
    {
        await catalog.GetApplicationAsync(applicationId, true, ct, false);
        // Reviews are hidden only when settings exist and explicitly turn them off. If no settings
        // row exists, the reviews are returned.
        if (data.Settings.SingleOrDefault()?.ShowPublicReviews == false) return new(false, Array.Empty<ReviewResponse>());
        // SingleOrDefault throws if more than one SuperAdmin exists. That user's reviews are
        // returned with an empty UserId.
        var ownerId = data.Users.Where(x => x.PermissionLevel == PermissionLevel.SuperAdmin).Select(x => (Guid?)x.Id).SingleOrDefault();
        // Hidden reviews are excluded. The sort runs in memory after ToList, newest update first,
        // with Id as a stable tie-breaker.
        var reviews = data.Reviews.Where(x => x.ApplicationId == applicationId && !x.IsHidden).ToList().OrderByDescending(x => x.UpdatedAtUtc).ThenBy(x => x.Id)
            .Select(review => ownerId.HasValue && review.UserId == ownerId.Value ? ToResponse(review) with { UserId = Guid.Empty } : ToResponse(review)).ToList();
        return new(true, reviews);
    }
    public Task<IReadOnlyList<ReviewResponse>> GetMineAsync(Guid userId, CancellationToken ct = default)
    { RequireActiveUser(userId); return Task.FromResult<IReadOnlyList<ReviewResponse>>(data.Reviews.Where(x => x.UserId == userId).OrderByDescending(x => x.UpdatedAtUtc).ToList().Select(ToResponse).ToList()); }
    public Task<IReadOnlyList<ReviewResponse>> GetAdminListAsync(Guid adminId, int skip = 0, int take = 50, CancellationToken ct = default)
    { RequireAdmin(adminId); if (skip < 0 || take is < 1 or > 100) throw new ValidationException("Page must contain 1-100 records."); return Task.FromResult<IReadOnlyList<ReviewResponse>>(data.Reviews.OrderByDescending(x => x.UpdatedAtUtc).Skip(skip).Take(take).ToList().Select(ToResponse).ToList()); }

    public async Task<ReviewResponse> SetVisibilityAsync(Guid adminId, Guid reviewId, SetReviewVisibilityRequest request, CancellationToken ct = default)
    {
        RequireAdmin(adminId);
        if (request.Reason?.Length > 1000) throw new ValidationException("Reason is too long.");
        var review = data.Reviews.SingleOrDefault(x => x.Id == reviewId) ?? throw new NotFoundException("Review not found.");
        // Setting the current state again is a no-op, so no audit entry is written and nothing is
        // saved.
        if (review.IsHidden == request.IsHidden) return ToResponse(review);
        var previous = review.IsHidden;
        review.SetHidden(request.IsHidden, clock.UtcNow);
        // The old and new states are stored as JSON booleans ("true"/"false") together with the
        // optional reason. The audit entry is saved in the same SaveChangesAsync call as the
        // visibility change.
        data.Add(new AdminAuditLog(adminId, "ReviewVisibilityChanged", "Review", reviewId.ToString(), System.Text.Json.JsonSerializer.Serialize(previous), System.Text.Json.JsonSerializer.Serialize(request.IsHidden), request.Reason, clock.UtcNow));
        await data.SaveChangesAsync(ct);
        return ToResponse(review);
    }

    private User RequireActiveUser(Guid userId)
    {
        var user = data.Users.SingleOrDefault(x => x.Id == userId) ?? throw new ForbiddenException("User not found.");
        if (user.Status != UserStatus.Active) throw new ForbiddenException("Active account required.");
        return user;
    }
    private void RequireAdmin(Guid userId)
    {
        var user = RequireActiveUser(userId);
        if (user.PermissionLevel is not (PermissionLevel.Admin or PermissionLevel.SuperAdmin)) throw new ForbiddenException("Admin permission required.");
    }
    /// <summary>
    /// RatingOutOfTen is set through an initializer, so it is null for reviews rated on the
    /// five-point scale.
    /// </summary>
    private static ReviewResponse ToResponse(Review review) => new(review.Id, review.UserId, review.ApplicationId, review.Rating, review.Content, review.IsHidden, review.CreatedAtUtc, review.UpdatedAtUtc) { RatingOutOfTen = review.RatingOutOfTen };
}
