/*
 * Record describing one payment channel, with its provider, currency and QR image URL.
 */
namespace SoldaFen.Contracts;

public sealed record PaymentChannelResponse(
    int Provider,
    string Name,
    string Currency,
    string QrImageUrl);
