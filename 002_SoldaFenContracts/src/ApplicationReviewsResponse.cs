/*
 * Immutable response that pairs a visibility flag with a list of reviews.
 */
namespace SoldaFen.Contracts;

public sealed record ApplicationReviewsResponse(
    bool IsVisible,
    IReadOnlyList<ReviewResponse> Reviews);
