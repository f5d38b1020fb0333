/*
 * Tests the owner-console authenticator flow against a server that has console verification
 * switched on: enrolling TOTP devices, approving writes with a device code and inviting an admin.
 * Codes are produced with OtpNet from each device's Base32 secret at the server's shifted clock.
 * Protected writes send the device id, a fresh operation id and a code in custom headers. Each
 * test builds and disposes of its own server, so device state never carries over between tests.
 */
using System.Net;
using OtpNet;
using SoldaFen.Contracts;

namespace SoldaFen.Tests;

/// <summary>The server with console verification switched on through its setting.</summary>
public sealed class VerifiedServer : SoldaFenServer
{
    public VerifiedServer() => Settings["SoldaFen:EnableOwnerConsoleVerification"] = "true";
}

/// <summary>Each test has its own server, so the owner starts without devices.</summary>
public sealed class AuthenticatorTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance of the class for each test, so each test gets a new server,
    /// which Dispose then shuts down.
    /// </summary>
    private readonly VerifiedServer server = new();

    public void Dispose() => server.Dispose();

    private static readonly HttpMethod Get = HttpMethod.Get, Post = HttpMethod.Post, Put = HttpMethod.Put;

    /// <summary>The code of the next time step, as the person's authenticator app shows it then.</summary>
    private string NextCode(string secret)
    {
        // Moving the clock 30 seconds first puts each code in a later step than the one before, so
        // no two calls return a code the server would treat as reused.
        server.Clock.Offset += TimeSpan.FromSeconds(30);
        return new Totp(Base32Encoding.ToBytes(secret)).ComputeTotp(server.Clock.UtcNow.UtcDateTime);
    }

    private async Task<(Guid Id, string Secret)> Enrol(string token, BeginAuthenticatorDeviceRequest request)
    {
        // Enrolment takes two steps, begin and then confirm with a current code, and a successful
        // confirm returns 204.
        var begun = await server.Send<BeginAuthenticatorDeviceResponse>(Post, "api/authenticator/devices/begin", request, token);
        Assert.Equal(HttpStatusCode.NoContent, (await server.Call(Post, $"api/authenticator/devices/{begun.DeviceId}/confirm", new ConfirmAuthenticatorDeviceRequest(NextCode(begun.Base32Secret)), token)).StatusCode);
        return (begun.DeviceId, begun.Base32Secret);
    }

    [Fact]
    public async Task Owner_enrols_invites_an_admin_and_revokes_devices()
    {
        var owner = await server.OwnerToken();
        // With the setting on, the owner's session reports that console verification is required.
        Assert.True((await server.Send<CurrentUserResponse>(Get, "api/auth/current", token: owner)).ConsoleVerificationRequired);
        var first = await Enrol(owner, new("Phone", null, null, null));
        // Once one device exists, beginning another without approval from an existing device is
        // refused.
        Assert.Equal(HttpStatusCode.Forbidden, (await server.Fail(Post, "api/authenticator/devices/begin", new BeginAuthenticatorDeviceRequest("Tablet", null, null, null), owner)).Status);
        // The second device is approved by the first device's id together with its current code.
        var second = await Enrol(owner, new("Tablet", null, first.Id, NextCode(first.Secret)));
        Assert.All(await server.Send<List<AuthenticatorDeviceResponse>>(Get, "api/authenticator/devices", token: owner), x => Assert.NotNull(x.ConfirmedAtUtc));

        var name = server.Unique("helper");
        var registered = await server.Register(name);
        // A permission change made without device headers is refused; the same change goes through
        // when the second device's code is attached.
        Assert.Equal(HttpStatusCode.Forbidden, (await server.Fail(Put, $"api/superadmin/users/{registered.Auth.UserId}/permission", new ChangePermissionRequest(3), owner)).Status);
        var headers = (second.Id, NextCode(second.Secret));
        await Write(Put, $"api/superadmin/users/{registered.Auth.UserId}/permission", new ChangePermissionRequest(3), owner, headers);
        var admin = (await server.Send<AuthResponse>(Post, "api/auth/login", new LoginRequest(name, "Str0ng-Pass!"))).AccessToken;
        // The invite is approved by the first device and yields a grant token that lets the new
        // admin enrol.
        var grant = await server.Send<AdminGrantResponse>(Post, "api/authenticator/invite-admin", new InviteAdminRequest(registered.Auth.UserId!.Value, first.Id, NextCode(first.Secret)), owner);
        await Enrol(admin, new("Admin phone", grant.GrantToken, null, null));
        // The grant cannot be used for a second enrolment.
        Assert.Equal(HttpStatusCode.Forbidden, (await server.Fail(Post, "api/authenticator/devices/begin", new BeginAuthenticatorDeviceRequest("Again", grant.GrantToken, null, null), admin)).Status);

        Assert.Equal(HttpStatusCode.NoContent, (await server.Call(Post, $"api/authenticator/devices/{second.Id}/revoke", new RevokeAuthenticatorDeviceRequest(first.Id, NextCode(first.Secret)), owner)).StatusCode);
        // Once revoked, the second device can no longer approve an invite.
        Assert.Equal(HttpStatusCode.Forbidden, (await server.Fail(Post, "api/authenticator/invite-admin", new InviteAdminRequest(registered.Auth.UserId!.Value, second.Id, NextCode(second.Secret)), owner)).Status);
    }

    [Fact]
    public async Task Wrong_reused_and_late_codes_are_refused()
    {
        var owner = await server.OwnerToken();
        var begun = await server.Send<BeginAuthenticatorDeviceResponse>(Post, "api/authenticator/devices/begin", new BeginAuthenticatorDeviceRequest("Watch", null, null, null), owner);
        var code = NextCode(begun.Base32Secret);
        // Picks a wrong code that is certain to differ from the real one.
        var wrong = code == "000000" ? "111111" : "000000";
        Assert.Equal(HttpStatusCode.BadRequest, (await server.Fail(Post, $"api/authenticator/devices/{begun.DeviceId}/confirm", new ConfirmAuthenticatorDeviceRequest(wrong), owner)).Status);
        await server.Call(Post, $"api/authenticator/devices/{begun.DeviceId}/confirm", new ConfirmAuthenticatorDeviceRequest(code), owner);
        var device = (begun.DeviceId, code);
        // The code that confirmed the device is sent again as a write approval and refused,
        // because it has already been used.
        Assert.Equal((HttpStatusCode.Forbidden, "A valid authenticator code is required for this change."), await WriteFails(device, owner));

        var late = await server.Send<BeginAuthenticatorDeviceResponse>(Post, "api/authenticator/devices/begin",
            new BeginAuthenticatorDeviceRequest("Late", null, begun.DeviceId, NextCode(begun.Base32Secret)), owner);
        // Eleven minutes after begin, confirming the pending device gets 409 even with a valid
        // code.
        server.Clock.Offset += TimeSpan.FromMinutes(11);
        Assert.Equal(HttpStatusCode.Conflict, (await server.Fail(Post, $"api/authenticator/devices/{late.DeviceId}/confirm", new ConfirmAuthenticatorDeviceRequest(NextCode(late.Base32Secret)), owner)).Status);
    }

    private HttpContent Body(object body) => System.Net.Http.Json.JsonContent.Create(body, options: SoldaFenServer.Json);

    private async Task Write(HttpMethod method, string url, object body, string token, (Guid Device, string Code) approval)
    {
        var response = await Send(method, url, body, token, approval);
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
    }

    private async Task<(HttpStatusCode, string?)> WriteFails((Guid Device, string Code) approval, string token)
    {
        var response = await Send(Put, "api/admin/overview", new UpdateOverviewRequest("x"), token, approval);
        // Reads the "title" property of the JSON error body.
        var title = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("title").GetString();
        return (response.StatusCode, title);
    }

    /// <summary>
    /// Sends a bearer-authenticated request with the approval headers; each call generates a new
    /// operation id.
    /// </summary>
    private async Task<HttpResponseMessage> Send(HttpMethod method, string url, object body, string token, (Guid Device, string Code) approval)
    {
        using var request = new HttpRequestMessage(method, url) { Content = Body(body) };
        request.Headers.Authorization = new("Bearer", token);
        request.Headers.Add("X-SoldaFen-Device-Id", approval.Device.ToString());
        request.Headers.Add("X-SoldaFen-Operation-Id", Guid.NewGuid().ToString());
        request.Headers.Add("X-SoldaFen-Code", approval.Code);
        return await server.CreateClient().SendAsync(request);
    }
}
