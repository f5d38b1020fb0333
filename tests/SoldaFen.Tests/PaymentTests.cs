/*
 * Tests payments against a server set for live payments, with one CNY channel priced at 10 a
 * month, and adds one test on a default placeholder server. The shared fixture starts in Free
 * mode; tests that need Subscription mode switch through SwitchMode and switch back in a finally
 * block, so later tests find Free mode again. Orders, bank transfers and owner verification are
 * checked for idempotency: repeating the same request returns the same result without granting
 * time twice. Mode versions and settings revisions act as concurrency tokens, and stale values are
 * refused with 409.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Http.Headers;
using SoldaFen.Contracts;

namespace SoldaFen.Tests;

/// <summary>The server configured with one Alipay channel in CNY at 10 a month.</summary>
public sealed class PaidServer : SoldaFenServer
{
    public PaidServer()
    {
        // Turning IsPlaceholder off lifts the refusal that the default server gives in the last
        // test. Configuration binds the channel list by index, so these keys describe channel 0.
        Settings["Payment:IsPlaceholder"] = "false";
        Settings["Payment:MonthlyPrice"] = "10";
        Settings["Payment:Channels:0:Provider"] = "1";
        Settings["Payment:Channels:0:Name"] = "Alipay";
        Settings["Payment:Channels:0:Currency"] = "CNY";
        Settings["Payment:Channels:0:QrImageUrl"] = "https://pay.invalid/qr.png";
    }
}

public class PaymentTests(PaidServer server) : IClassFixture<PaidServer>
{
    private static readonly HttpMethod Get = HttpMethod.Get, Post = HttpMethod.Post, Put = HttpMethod.Put;

    /// <summary>
    /// Reads the current mode first because the change request carries the version just read. It
    /// returns the new mode, whose Version the following payment requests must echo.
    /// </summary>
    private async Task<PlatformModeResponse> SwitchMode(string owner, bool free)
    {
        var mode = await server.Send<PlatformModeResponse>(Get, "api/platform-mode");
        return await server.Send<PlatformModeResponse>(Put, "api/superadmin/platform-mode", new ChangePlatformModeRequest(free, mode.Version, true, "test"), owner);
    }

    /// <summary>A 128 by 128 PNG whose chunks carry valid checksums.</summary>
    private static byte[] QrPng()
    {
        // Builds one chunk: a big-endian data length, the four-character type, the data, and a
        // checksum over type and data. The buffer is therefore 12 bytes longer than the data, and
        // exactly 12 bytes for IEND.
        static byte[] Chunk(string type, byte[] data)
        {
            var chunk = new byte[data.Length + 12];
            BinaryPrimitives.WriteInt32BigEndian(chunk, data.Length);
            System.Text.Encoding.ASCII.GetBytes(type).CopyTo(chunk, 4);
            data.CopyTo(chunk, 8);
            var crc = uint.MaxValue;
            // Bitwise reflected CRC-32: start from all ones, fold in each byte with eight
            // shift-and-xor steps, then store the complement.
            foreach (var b in chunk.AsSpan(4, data.Length + 4)) { crc ^= b; for (var i = 0; i < 8; i++) crc = (crc >> 1) ^ ((crc & 1) == 0 ? 0 : 0xEDB88320); }
            BinaryPrimitives.WriteUInt32BigEndian(chunk.AsSpan(data.Length + 8), ~crc);
            return chunk;
        }
        // The IHDR data is 13 bytes: width and height of 128 each, then bit depth 8 at index 8,
        // with the remaining fields left zero.
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, 128);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), 128);
        header[8] = 8;
        return [137, 80, 78, 71, 13, 10, 26, 10, .. Chunk("IHDR", header), .. Chunk("IDAT", [1, 2, 3]), .. Chunk("IEND", [])];
    }

    [Fact]
    public async Task A_subscription_order_verified_by_the_owner_extends_the_subscription_once()
    {
        var owner = await server.OwnerToken();
        var registered = await server.Register(server.Unique("buyer"));
        var user = registered.Auth.AccessToken;
        var free = await server.Send<PlatformModeResponse>(Get, "api/platform-mode");
        // In Free mode the order is refused with 409 and this exact message, even though the
        // version sent is current.
        Assert.Equal((HttpStatusCode.Conflict, "Subscription purchases are unavailable in Free mode."),
            await server.Fail(Post, "api/payments/subscriptions", new SubscriptionOrderRequest(1, 1, Guid.NewGuid().ToString(), free.Version), user));
        // The finally block returns the shared fixture to Free mode even when an assertion fails.
        var paid = await SwitchMode(owner, false);
        try
        {
            var page = await server.Send<PaymentPageResponse>(Get, "api/payment-page");
            Assert.False(page.IsPlaceholder);
            Assert.Equal("Subscription", page.Platform.Mode);
            // Donations are refused with 409 while Subscription mode is on.
            Assert.Equal(HttpStatusCode.Conflict, (await server.Fail(Post, "api/payments/donations",
                new DonationCreateRequest("CNY", 10, Guid.NewGuid().ToString(), true, page.TermsVersion, paid.Version, 1), user)).Status);

            // Sending the version read in Free mode after the switch gives the mode-changed
            // message.
            Assert.Equal((HttpStatusCode.Conflict, "Platform mode changed. Refresh the payment page."),
                await server.Fail(Post, "api/payments/subscriptions", new SubscriptionOrderRequest(1, 1, Guid.NewGuid().ToString(), free.Version), user));
            // Three months at the configured 10 a month gives an amount of 30, and the new order
            // starts as Pending.
            var request = new SubscriptionOrderRequest(3, 1, Guid.NewGuid().ToString(), paid.Version);
            var order = await server.Send<PaymentOrderResponse>(Post, "api/payments/subscriptions", request, user);
            Assert.Equal((30m, "Pending"), (order.Amount, order.Status));
            // Resending the same request, with the same generated key, returns the same order
            // instead of creating a second one.
            Assert.Equal(order.Id, (await server.Send<PaymentOrderResponse>(Post, "api/payments/subscriptions", request, user)).Id);
            Assert.Contains(await server.Send<List<AdminPaymentResponse>>(Get, "api/admin/payments?skip=0&take=100", token: owner), x => x.Id == order.Id);

            // Entitlement is read before verification. Confirming the order twice moves the
            // projected expiry by exactly three months, and the ledger holds one payment entry of
            // 3 months.
            var before = await server.Send<EntitlementResponse>(Get, "api/entitlement", token: user);
            var verification = new DonationActionRequest("Confirmed", "receipt-1", "paid by QR");
            Assert.Equal("Confirmed", (await server.Send<PaymentOrderResponse>(Put, $"api/admin/payments/{order.Id}/verification", verification, owner)).Status);
            await server.Send<PaymentOrderResponse>(Put, $"api/admin/payments/{order.Id}/verification", verification, owner);
            var after = await server.Send<EntitlementResponse>(Get, "api/entitlement", token: user);
            Assert.Equal(before.ProjectedExpiresAtUtc!.Value.AddMonths(3), after.ProjectedExpiresAtUtc);
            Assert.Single(await server.Send<List<SubscriptionLedgerResponse>>(Get, $"api/admin/subscriptions/{registered.Auth.UserId}/ledger", token: owner),
                x => x.Type == "AlipayPayment" && x.DeltaMonths == 3);
        }
        finally { await SwitchMode(owner, true); }
    }

    [Fact]
    public async Task Donations_and_bank_transfers_follow_the_platform_mode()
    {
        var owner = await server.OwnerToken();
        var registered = await server.Register(server.Unique("donor"));
        var user = registered.Auth.AccessToken;
        // The fixture is in Free mode here, where donations are allowed; the page supplies the
        // terms and mode versions that the request must echo.
        var page = await server.Send<PaymentPageResponse>(Get, "api/payment-page");
        var donation = await server.Send<DonationResponse>(Post, "api/payments/donations",
            new DonationCreateRequest("CNY", 10, Guid.NewGuid().ToString(), true, page.TermsVersion, page.Platform.Version, 1), user);
        Assert.Equal(donation.Id, Assert.Single(await server.Send<List<DonationResponse>>(Get, "api/payments/donations/mine", token: user)).Id);
        // USD is refused with 400, while the CNY donation above was accepted; the only configured
        // channel uses CNY.
        Assert.Equal(HttpStatusCode.BadRequest, (await server.Fail(Post, "api/payments/donations",
            new DonationCreateRequest("USD", 10, Guid.NewGuid().ToString(), true, page.TermsVersion, page.Platform.Version, 1), user)).Status);

        // The request is built once, for two months at 20, so that the replay below sends the
        // identical key.
        var transfer = new BankTransferConfirmRequest(registered.Auth.UserId!.Value, 2, 20, "CNY", Guid.NewGuid().ToString(), "bank-ref", "transfer");
        // Bank transfer confirmation is refused with 409 in Free mode.
        Assert.Equal(HttpStatusCode.Conflict, (await server.Fail(Post, "api/admin/payments/bank-transfer/confirm", transfer, owner)).Status);
        await SwitchMode(owner, false);
        try
        {
            var first = await server.Send<SubscriptionResponse>(Post, "api/admin/payments/bank-transfer/confirm", transfer, owner);
            var replay = await server.Send<SubscriptionResponse>(Post, "api/admin/payments/bank-transfer/confirm", transfer, owner);
            // The replay returns the same expiry, so the subscription was extended only once.
            Assert.Equal(first.ExpiresAtUtc, replay.ExpiresAtUtc);
        }
        finally { await SwitchMode(owner, true); }
    }

    [Fact]
    public async Task Starlight_settings_and_qr_images_are_saved_and_served()
    {
        var owner = await server.OwnerToken();
        var admin = await server.Send<StarlightAdminSettings>(Get, "api/superadmin/starlight", token: owner);
        // The with-expression changes one field and copies the rest of the settings read just
        // before, including their revision.
        var saved = await server.Send<StarlightAdminSettings>(Put, "api/superadmin/starlight", admin.Settings with { AlipayRecipient = "SoldaFen Studio" }, owner);
        Assert.Equal("SoldaFen Studio", saved.Settings.AlipayRecipient);

        var png = QrPng();
        var content = new ByteArrayContent(png);
        content.Headers.ContentType = new MediaTypeHeaderValue("image/png");
        // Uploading with the revision read before the save gives 409. Only the revision returned
        // by the save is accepted.
        Assert.Equal(HttpStatusCode.Conflict, (await server.Fail(Post, $"api/superadmin/starlight/qr/alipay?revision={admin.Settings.Revision}", token: owner, content: content)).Status);
        // A new content object is built for the second upload instead of reusing the one already
        // sent.
        content = new ByteArrayContent(png);
        content.Headers.ContentType = new MediaTypeHeaderValue("image/png");
        await server.Send<StarlightAdminSettings>(Post, $"api/superadmin/starlight/qr/alipay?revision={saved.Settings.Revision}", token: owner, content: content);
        var channels = await server.Send<StarlightPublicChannels>(Get, "api/starlight/channels");
        // The public channel list points at the uploaded image, and fetching that URL returns the
        // same bytes.
        Assert.Equal(png, await (await server.Call(Get, channels.Alipay.ImageUrl)).Content.ReadAsByteArrayAsync());
        Assert.True((await server.Send<StarlightPanelSettings>(Get, "api/starlight/panel")).Enabled);

        // Hiding donation history makes a user's donation list fail with 403 and this message. The
        // settings are read again before Visible is restored, so the final Put sends their current
        // state and the shared fixture is left visible.
        var history = await server.Send<DonationHistorySettings>(Get, "api/admin/starlight/donation-history", token: owner);
        await server.Send<DonationHistorySettings>(Put, "api/admin/starlight/donation-history", history with { Visible = false }, owner);
        var user = (await server.Register(server.Unique("viewer"))).Auth.AccessToken;
        Assert.Equal((HttpStatusCode.Forbidden, "Donation history is currently hidden."), await server.Fail(Get, "api/payments/donations/mine", token: user));
        history = await server.Send<DonationHistorySettings>(Get, "api/admin/starlight/donation-history", token: owner);
        await server.Send<DonationHistorySettings>(Put, "api/admin/starlight/donation-history", history with { Visible = true }, owner);
    }

    [Fact]
    public async Task A_placeholder_payment_configuration_refuses_orders()
    {
        // A plain SoldaFenServer keeps the placeholder payment setting. It is disposed at the end,
        // so switching its mode leaves the shared PaidServer untouched.
        using var placeholder = new SoldaFenServer();
        var user = (await placeholder.Register(placeholder.Unique("early"))).Auth.AccessToken;
        var page = await placeholder.Send<PaymentPageResponse>(Get, "api/payment-page");
        Assert.True(page.IsPlaceholder);
        var refusal = (HttpStatusCode.Conflict, "Payment configuration is a placeholder. No payment order can be created.");
        Assert.Equal(refusal, await placeholder.Fail(Post, "api/payments/donations",
            new DonationCreateRequest("CNY", 10, Guid.NewGuid().ToString(), true, page.TermsVersion, page.Platform.Version, 1), user));
        // Even after this server is switched to Subscription mode with a matching version,
        // subscription orders get the same placeholder refusal.
        var paid = await placeholder.Send<PlatformModeResponse>(Put, "api/superadmin/platform-mode",
            new ChangePlatformModeRequest(false, page.Platform.Version, true, "test"), await placeholder.OwnerToken());
        Assert.Equal(refusal, await placeholder.Fail(Post, "api/payments/subscriptions", new SubscriptionOrderRequest(1, 1, Guid.NewGuid().ToString(), paid.Version), user));
    }
}
