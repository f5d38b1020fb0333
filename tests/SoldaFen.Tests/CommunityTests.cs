/*
 * Drives the community features through the HTTP API of one shared test server: reviews, feedback
 * with image attachments and rewards, and owner and admin management of users, overview text and
 * news. Each test fetches the owner token, registers fresh users under unique names and then
 * chains calls, so later steps depend on state the earlier steps created. Because all three tests
 * share the same server, most checks look for the test's own ids or names rather than expecting
 * exact global counts.
 */
using System.Net;
using SoldaFen.Contracts;

namespace SoldaFen.Tests;

public class CommunityTests(SoldaFenServer server) : IClassFixture<SoldaFenServer>
{
    private static readonly HttpMethod Get = HttpMethod.Get, Post = HttpMethod.Post, Put = HttpMethod.Put;

    [Fact]
    public async Task A_ten_point_review_is_saved_updated_and_hidden_by_an_admin()
    {
        var owner = await server.OwnerToken();
        // CatalogTests.Software publishes an application with the owner token; only the
        // application is used here, as the target of reviews and feedback.
        var (app, _, _) = await CatalogTests.Software(server, owner);
        var user = (await server.Register(server.Unique("critic"))).Auth.AccessToken;
        // Two PUTs from the same user to the same score route update a single review in place: the
        // id stays the same and the score moves from 9 to 6 on the ten-point scale.
        var first = await server.Send<ReviewResponse>(Put, $"api/reviews/applications/{app.Id}/score", new UpsertReviewRequest(9, "Very good") { RatingScale = 10 }, user);
        var second = await server.Send<ReviewResponse>(Put, $"api/reviews/applications/{app.Id}/score", new UpsertReviewRequest(6, "Good") { RatingScale = 10 }, user);
        Assert.Equal(first.Id, second.Id);
        Assert.Equal(6, second.ScoreOutOfTen);
        // The user's own list and the public list, fetched without a token, each hold exactly one
        // review, so the second PUT did not add a row.
        Assert.Single(await server.Send<List<ReviewResponse>>(Get, "api/reviews/mine", token: user));
        Assert.Single((await server.Send<ApplicationReviewsResponse>(Get, $"api/reviews/applications/{app.Id}/public")).Reviews);

        Assert.Contains(await server.Send<List<ReviewResponse>>(Get, "api/admin/reviews?skip=0&take=100", token: owner), x => x.Id == first.Id);
        // Hiding the review through the admin route, with a reason, removes it from the public
        // list.
        await server.Send<ReviewResponse>(Put, $"api/admin/reviews/{first.Id}/visibility", new SetReviewVisibilityRequest(true, "spam"), owner);
        Assert.Empty((await server.Send<ApplicationReviewsResponse>(Get, $"api/reviews/applications/{app.Id}/public")).Reviews);
    }

    [Fact]
    public async Task Feedback_with_an_image_is_reviewed_and_rewarded_once()
    {
        var owner = await server.OwnerToken();
        var (app, _, _) = await CatalogTests.Software(server, owner);
        var registered = await server.Register(server.Unique("tester"));
        var user = registered.Auth.AccessToken;
        // An identical resend returns the same feedback id, while the same request with only the
        // title changed is refused with 409.
        var request = new SubmitFeedbackRequest(app.Id, "1.0.0", "Crash", "It crashes on start.", "key-1");
        var feedback = await server.Send<FeedbackResponse>(Post, "api/feedback", request, user);
        Assert.Equal(feedback.Id, (await server.Send<FeedbackResponse>(Post, "api/feedback", request, user)).Id);
        Assert.Equal(HttpStatusCode.Conflict, (await server.Fail(Post, "api/feedback", request with { Title = "Other" }, user)).Status);
        // The image is posted as the multipart field named image, using a 10 by 10 header-only
        // PNG; the user's list then holds one feedback with exactly one attachment.
        await server.Send<FeedbackAttachmentResponse>(Post, $"api/feedback/{feedback.Id}/attachments", token: user,
            content: CatalogTests.Form("image", RulesTests.Png(10, 10), "shot.png", "image/png"));
        Assert.Single((await server.Send<List<FeedbackResponse>>(Get, "api/feedback/mine", token: user)).Single().Attachments);

        Assert.Contains(await server.Send<List<FeedbackResponse>>(Get, "api/admin/feedback?skip=0&take=100", token: owner), x => x.Id == feedback.Id);
        // Entitlement is read before the review so that the reward can be checked as a difference
        // instead of an absolute value.
        var before = await server.Send<EntitlementResponse>(Get, "api/entitlement", token: user);
        var review = new ReviewFeedbackRequest(3, "Thanks", 2);
        // Reviewing with a reward of 2 months returns that reward. Repeating the identical review
        // is accepted, but changing the reward afterwards gives 409.
        Assert.Equal(2, (await server.Send<FeedbackResponse>(Put, $"api/admin/feedback/{feedback.Id}/review", review, owner)).RewardMonths);
        await server.Send<FeedbackResponse>(Put, $"api/admin/feedback/{feedback.Id}/review", review, owner);
        Assert.Equal(HttpStatusCode.Conflict, (await server.Fail(Put, $"api/admin/feedback/{feedback.Id}/review", review with { RewardMonths = 3 }, owner)).Status);
        var after = await server.Send<EntitlementResponse>(Get, "api/entitlement", token: user);
        // Granted months grow by exactly 2 and the ledger holds a single FeedbackReward entry, so
        // the repeated review did not pay a second time.
        Assert.Equal(before.GrantedMonths + 2, after.GrantedMonths);
        Assert.Single(await server.Send<List<SubscriptionLedgerResponse>>(Get, $"api/admin/subscriptions/{registered.Auth.UserId}/ledger", token: owner),
            x => x.Type == "FeedbackReward");
    }

    [Fact]
    public async Task The_owner_manages_users_admins_overview_and_news()
    {
        var owner = await server.OwnerToken();
        var name = server.Unique("staff");
        var registered = await server.Register(name);
        var id = registered.Auth.UserId!.Value;
        // Other tests add users to the same server, so only a lower bound on the user count is
        // checked.
        Assert.True((await server.Send<AdminDashboardResponse>(Get, "api/admin/dashboard", token: owner)).Users >= 1);
        Assert.Single(await server.Send<List<AdminUserResponse>>(Get, $"api/admin/users?skip=0&take=100&search={name}", token: owner));

        // The owner raises the new user to level 3 through the superadmin route. The call answers
        // 204 with no body, which is why Call is used here instead of Send.
        Assert.Equal(HttpStatusCode.NoContent, (await server.Call(Put, $"api/superadmin/users/{id}/permission", new ChangePermissionRequest(3), owner)).StatusCode);
        // The user logs in again with the password that Register set, and the token from this
        // login reports level 3.
        var admin = (await server.Send<AuthResponse>(Post, "api/auth/login", new LoginRequest(name, "Str0ng-Pass!"))).AccessToken;
        Assert.Equal(3, (await server.Send<CurrentUserResponse>(Get, "api/auth/current", token: admin)).PermissionLevel);
        await server.Send<AdminDashboardResponse>(Get, "api/admin/dashboard", token: admin);
        // Level 3 reaches admin routes but not superadmin ones, so changing a permission is
        // refused with 403. The earlier change appears in the audit log as UserPermissionChanged.
        Assert.Equal(HttpStatusCode.Forbidden, (await server.Fail(Put, $"api/superadmin/users/{id}/permission", new ChangePermissionRequest(2), admin)).Status);
        Assert.Contains(await server.Send<List<AdminAuditResponse>>(Get, "api/admin/audit?skip=0&take=100", token: owner), x => x.Action == "UserPermissionChanged");

        // The new admin sets the overview text and publishes news. The public overview, read
        // without a token, shows both, and saving the news with false removes it from that
        // overview.
        await server.Send<AdminOverviewResponse>(Put, "api/admin/overview", new UpdateOverviewRequest("Welcome to the catalogue."), admin);
        var news = await server.Send<NewsResponse>(Post, "api/admin/news", new SaveNewsRequest("Launch", "We are live.", true), admin);
        var overview = await server.Send<OverviewResponse>(Get, "api/overview");
        Assert.Equal("Welcome to the catalogue.", overview.Description);
        Assert.Contains(overview.News, x => x.Id == news.Id);
        await server.Send<NewsResponse>(Put, $"api/admin/news/{news.Id}", new SaveNewsRequest("Launch", "Hidden.", false), admin);
        Assert.DoesNotContain((await server.Send<OverviewResponse>(Get, "api/overview")).News, x => x.Id == news.Id);
        // Guest access is off in this fixture.
        Assert.False((await server.Send<GuestAccessResponse>(Get, "api/admin/guest-access", token: admin)).Enabled);

        // Deactivating an account, with a reason, makes its already issued token get 401 and makes
        // new logins fail with 403.
        var user = (await server.Register(server.Unique("banned"))).Auth;
        await server.Send<AdminUserResponse>(Put, $"api/admin/users/{user.UserId}/status", new SetUserStatusRequest(false, "abuse"), admin);
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Fail(Get, "api/entitlement", token: user.AccessToken)).Status);
        Assert.Equal(HttpStatusCode.Forbidden, (await server.Fail(Post, "api/auth/login", new LoginRequest(user.Username, "Str0ng-Pass!"))).Status);
    }
}
