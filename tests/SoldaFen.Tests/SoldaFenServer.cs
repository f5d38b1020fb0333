/*
 * Starts the real application in memory for tests, on its own new PostgreSQL database, with fixed
 * keys and the owner secret, a temporary storage folder, mail written as files to a folder, and a
 * clock the tests can move. Tests send requests through Call, which Send and Fail wrap to either
 * demand success or read the error title. Helpers log in as the owner, read verification codes
 * from the mail files, and register accounts by running the start and finish steps in order.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using SoldaFen.Application.Abstractions;
using SoldaFen.Contracts;

namespace SoldaFen.Tests;

public sealed class TestClock : IClock
{
    /// <summary>
    /// Added to the real current time, so a test can move time forward or back without waiting.
    /// </summary>
    public TimeSpan Offset { get; set; }
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow + Offset;
}

/// <summary>
/// The server as Program builds it, on a fresh PostgreSQL database, with mail written to a folder
/// and a clock the tests can move.
/// </summary>
public class SoldaFenServer : WebApplicationFactory<Program>
{
    public const string OwnerSecret = "owner-secret-for-tests";
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    public TestClock Clock { get; } = new();
    /// <summary>
    /// Mail files land here as .eml files, and MailCode reads them back.
    /// </summary>
    public string MailFolder { get; } = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Applied after the fixed settings so they can override them; they must be filled before the
    /// first client is created, because the host is built then.
    /// </summary>
    public Dictionary<string, string> Settings { get; } = new();
    private int counter;

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("ConnectionStrings:SoldaFen", TestDatabase.Create());
        builder.UseSetting("SoldaFen:TokenKey", "token-key-for-tests-0123456789-abcdef");
        builder.UseSetting("SoldaFen:SecretKey", "secret-key-for-tests-0123456789-abcdef");
        builder.UseSetting("SoldaFen:OwnerSecret", OwnerSecret);
        builder.UseSetting("SoldaFen:StorageRoot", Directory.CreateTempSubdirectory().FullName);
        builder.UseSetting("Email:PickupDirectory", MailFolder);
        builder.UseSetting("AccountSecurity:ActorEmailsPerHour", "1000");
        foreach (var (key, value) in Settings) builder.UseSetting(key, value);
        // Replaces the application's clock with the shared test clock, so changing Clock.Offset
        // affects the running server.
        builder.ConfigureTestServices(services => services.AddSingleton<IClock>(Clock));
    }

    /// <summary>
    /// With the prefix "user" and counter 1, the text is "user1" plus 32 hex digits, cut to 16
    /// characters. The cut is always within range because the counter and the Guid add at least 33
    /// characters.
    /// </summary>
    public string Unique(string prefix) => $"{prefix}{Interlocked.Increment(ref counter)}{Guid.NewGuid():N}"[..Math.Min(24, prefix.Length + 12)];

    public async Task<HttpResponseMessage> Call(HttpMethod method, string url, object? body = null, string? token = null, HttpContent? content = null)
    {
        // An explicit content wins over body; body is sent as JSON with web naming only when no
        // content is given.
        using var request = new HttpRequestMessage(method, url) { Content = content ?? (body is null ? null : JsonContent.Create(body, options: Json)) };
        if (token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return await CreateClient().SendAsync(request);
    }

    /// <summary>Sends the request and reads the JSON answer, failing on any status but 2xx.</summary>
    public async Task<T> Send<T>(HttpMethod method, string url, object? body = null, string? token = null, HttpContent? content = null)
    {
        var response = await Call(method, url, body, token, content);
        Assert.True(response.IsSuccessStatusCode, $"{method} {url}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
        return (await response.Content.ReadFromJsonAsync<T>(Json))!;
    }

    /// <summary>Sends the request and returns the status and the error title.</summary>
    public async Task<(HttpStatusCode Status, string? Title)> Fail(HttpMethod method, string url, object? body = null, string? token = null, HttpContent? content = null)
    {
        var response = await Call(method, url, body, token, content);
        var text = await response.Content.ReadAsStringAsync();
        // The title is read only when the body looks like a JSON object; GetProperty throws if
        // that object has no "title".
        return (response.StatusCode, text.StartsWith('{') ? JsonDocument.Parse(text).RootElement.GetProperty("title").GetString() : null);
    }

    public async Task<string> OwnerToken() =>
        (await Send<AuthResponse>(HttpMethod.Post, "api/auth/login", new LoginRequest("", OwnerSecret))).AccessToken;

    /// <summary>The code in the newest mail to this address, read from the pickup folder.</summary>
    public string MailCode(string address)
    {
        // Files are read newest first, so the latest mail to the address wins; First throws if
        // none is addressed there.
        var mail = new DirectoryInfo(MailFolder).GetFiles("*.eml").OrderByDescending(x => x.LastWriteTimeUtc)
            .Select(x => File.ReadAllText(x.FullName)).First(x => x.Contains("To: " + address, StringComparison.OrdinalIgnoreCase));
        return Regex.Match(mail, @"code is: (\d{6})").Groups[1].Value;
    }

    /// <summary>Registers an account by email code and returns its first session.</summary>
    public async Task<RegistrationResult> Register(string username, string password = "Str0ng-Pass!")
    {
        var email = username + "@example.com";
        var challenge = await Send<ChallengeResponse>(HttpMethod.Post, "api/auth/register/start", new RegistrationStartRequest(username, email, "en-US"));
        // The code must be read from mail between the two steps, and the password is sent twice as
        // its confirmation.
        return await Send<RegistrationResult>(HttpMethod.Post, "api/auth/register/finish",
            new RegistrationFinishRequest(challenge.ChallengeId, MailCode(email), password, password));
    }
}
