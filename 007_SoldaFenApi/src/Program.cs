/*
 * Configures and starts the API server. It binds configuration to singletons, registers the
 * database context and the application services per request, and prepares the database once at
 * start-up. It then places error translation ahead of the caller checks, and both ahead of the
 * route groups. Required values stop start-up with an exception when missing or empty, while
 * optional sections fall back to default objects.
 */
using Microsoft.EntityFrameworkCore;
using SoldaFen.Api;
using SoldaFen.Api.Routes;
using SoldaFen.Application.Abstractions;
using SoldaFen.Application.Services;
using SoldaFen.Common;
using SoldaFen.Infrastructure.Email;
using SoldaFen.Infrastructure.Persistence;
using SoldaFen.Infrastructure.Security;
using SoldaFen.Infrastructure.Storage;

var builder = WebApplication.CreateBuilder(args);
var config = builder.Configuration;
var services = builder.Services;
// Both a missing key and an empty string count as unset and throw InvalidOperationException at
// start-up.
string Required(string key) => config[key] is { Length: > 0 } value ? value : throw new InvalidOperationException($"Set the configuration value {key}.");

services.AddDbContext<SoldaFenDbContext>(options => options.UseNpgsql(Required("ConnectionStrings:SoldaFen")));
services.AddScoped<ISoldaFenDataSession>(provider => provider.GetRequiredService<SoldaFenDbContext>());
services.AddSingleton<IClock, SystemClock>();
services.AddSingleton<IPasswordHasher, Pbkdf2PasswordHasher>();
// Tokens last SoldaFen:TokenHours hours, or 12 when the key is absent.
services.AddSingleton<IAccessTokenService>(provider => new JwtAccessTokenService(Required("SoldaFen:TokenKey"), provider.GetRequiredService<IClock>(),
    TimeSpan.FromHours(config.GetValue("SoldaFen:TokenHours", 12))));
services.AddSingleton<IAccountSecrets>(new HmacAccountSecrets(Required("SoldaFen:SecretKey")));
// Unlike the keys above, the owner secret is read without Required, so it may be null.
services.AddSingleton<ISystemOwnerCredential>(new ConfiguredOwnerCredential(config["SoldaFen:OwnerSecret"]));
services.AddSingleton<IAccountSecurityMonitor, LoggingSecurityMonitor>();
services.AddSingleton<IEmailSender>(new SmtpEmailSender(config.GetSection("Email").Get<EmailSettings>() ?? new()));
// A relative root is resolved against the content root. For example, with no setting and a content
// root of /srv/app, files land in /srv/app/data/storage; an absolute setting is used as it is.
var storage = new FileSystemStorage(Path.GetFullPath(config["SoldaFen:StorageRoot"] is { Length: > 0 } root ? root : "data/storage", builder.Environment.ContentRootPath));
// The same instance serves both interfaces, so catalog media and release packages share one
// storage root.
services.AddSingleton<IStorageProvider>(storage);
services.AddSingleton<IReleasePackageStore>(storage);
services.AddSingleton(config.GetSection("AccountSecurity").Get<AccountSecurityLimits>() ?? new());
services.AddSingleton(config.GetSection("Payment").Get<PaymentConfiguration>() ?? new());
services.AddSingleton(new ConsoleVerification(config.GetValue("SoldaFen:EnableOwnerConsoleVerification", SoldaFenControl.EnableOwnerConsoleVerification)));
foreach (var type in new[]
{
    typeof(AccountLoginGuard), typeof(AuthService), typeof(AuthenticatedUserService), typeof(AccountSecurityService), typeof(GuestAccessService),
    typeof(EntitlementService), typeof(CatalogService), typeof(CatalogMediaService), typeof(ShowcaseService), typeof(ReleasePublishingService),
    typeof(ReleaseDistributionService), typeof(ReviewService), typeof(FeedbackService), typeof(OverviewService), typeof(AdminWorkspaceService),
    typeof(SubscriptionService), typeof(ManualPaymentService), typeof(PaymentPageService), typeof(DonationService), typeof(StarlightService),
    typeof(AuthenticatorService)
})
    services.AddScoped(type);

var app = builder.Build();
// The context is scoped, so start-up opens its own scope to get one; initialisation finishes
// before any request is served.
using (var scope = app.Services.CreateScope())
    SoldaFenDatabase.Initialize(scope.ServiceProvider.GetRequiredService<SoldaFenDbContext>(), scope.ServiceProvider.GetRequiredService<IClock>());

// ErrorMiddleware is added first so it wraps CallerMiddleware and every endpoint, turning their
// 401 and 403 exceptions into JSON replies.
app.UseMiddleware<ErrorMiddleware>();
app.UseMiddleware<CallerMiddleware>();
app.MapAuthRoutes();
app.MapCatalogRoutes();
app.MapCommunityRoutes();
app.MapAdminRoutes();
app.MapPaymentRoutes();
app.Run();

/// <summary>The server's entry point, named so that tests can host it.</summary>
public partial class Program;
