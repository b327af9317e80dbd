/*
 * Builds the web server in two stages. BuildContainer fills an Autofac container from
 * configuration. BuildApp then hands a child lifetime scope of that container to the ASP.NET Core
 * host, so controllers and middleware resolve the same single instances the container holds.
 * Before the host is configured, the key file in the data folder is read and given to
 * XmlEncryption. Requests pass through routing, authentication, the UI handler, the user-context
 * middleware and authorization, in that order. The container is disposed once the host reports
 * that it has stopped.
 */
using System.Security.Cryptography;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using LiteDB;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Oblatix.ManicTime.Server.ActiveDirectory;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Server.Authentication.ManicTime;
using Oblatix.ManicTime.Server.Ui;
using Oblatix.ManicTime.Server.Cache;
using Oblatix.ManicTime.Server.Data.LiteDb;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.ProductivityAndCategoryData.Assignments;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Settings.Groups;
using Oblatix.ManicTime.Server.Settings.SystemLevel;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Users.Filtering;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;

/// <summary>
/// Starts the server: one Autofac container holds the server's classes, and the web host resolves
/// from a scope of that container, so both share the same instances.
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        // Run blocks until the host shuts down.
        BuildApp(args).Run();
    }

    public static WebApplication BuildApp(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        // The container is built before the host exists, so the settings snapshot and the key
        // below come from it directly rather than from the host's service provider.
        var container = BuildContainer(builder.Configuration);
        // The key and IV are set here, before data protection is registered and the host is built.
        SetXmlEncryptionKey(container.Resolve<IGlobalAppSettingsSnapshot>().DataDir());

        // BeginLifetimeScope is passed as a delegate, so the host's own registrations go into a
        // child scope of this container rather than into a new container, and that scope still
        // sees every registration made in BuildContainer.
        builder.Host.UseServiceProviderFactory(new AutofacChildLifetimeScopeServiceProviderFactory(container.BeginLifetimeScope));
        builder.Services.AddDataProtectionWithContainer(container);
        builder.Services.AddControllers().AddApplicationPart(typeof(Program).Assembly).AddNewtonsoftJson();
        // Adaptive sampling is switched off; any sampling instead comes from the
        // AppInsightsSampling section bound on the next line.
        builder.Services.AddApplicationInsightsTelemetry(options => options.EnableAdaptiveSampling = false);
        builder.Services.Configure<AppInsightsSamplingSettings>(builder.Configuration.GetSection("AppInsightsSampling"));
        // Basic is the only scheme and the default one, and the default policy needs a user
        // authenticated by it. A call without valid credentials to an endpoint that needs
        // authorization therefore gets 401 with a Basic challenge.
        builder.Services.AddAuthentication(BasicAuthenticationHandler.SchemeName)
            .AddScheme<AuthenticationSchemeOptions, BasicAuthenticationHandler>(BasicAuthenticationHandler.SchemeName, null);
        builder.Services.AddAuthorization(options =>
            options.DefaultPolicy = new AuthorizationPolicyBuilder(BasicAuthenticationHandler.SchemeName).RequireAuthenticatedUser().Build());

        var app = builder.Build();
        // Disposing the container when the host stops also disposes its single instances, such as
        // the one LiteDatabase over Server.db.
        app.Lifetime.ApplicationStopped.Register(container.Dispose);
        // Authentication runs before UseUi and UserContextMiddleware, so both see the signed-in
        // user; authorization comes after them.
        app.UseRouting();
        app.UseAuthentication();
        app.UseUi();
        app.UseMiddleware<UserContextMiddleware>();
        app.UseAuthorization();
        app.ConfigureAppInsights();
        app.MapControllers();
        return app;
    }

    public static IContainer BuildContainer(IConfiguration configuration)
    {
        // A missing DataDir stops start-up at once. The folder is created if absent, because the
        // database and the key file both live in it.
        var dataDir = configuration["DataDir"] ?? throw new InvalidOperationException("DataDir is not set.");
        Directory.CreateDirectory(dataDir);

        var builder = new ContainerBuilder();
        builder.RegisterInstance(configuration);
        // Logging is set up by hand because this container is built before the host. ILogger<T>
        // for any T is served through the open generic Logger<T> over this factory.
        builder.RegisterInstance(LoggerFactory.Create(logging => logging.AddConfiguration(configuration.GetSection("Logging")).AddConsole()));
        builder.RegisterGeneric(typeof(Logger<>)).As(typeof(ILogger<>));
        // One LiteDatabase over Server.db is shared by the whole process; it is opened on first
        // resolve.
        builder.Register(_ => new LiteDatabase(Path.Combine(dataDir, "Server.db"))).SingleInstance();
        builder.RegisterType<GlobalAppSettings>().SingleInstance();
        // This registration is not SingleInstance, so each resolve takes a new snapshot of the
        // current settings.
        builder.Register(c => c.Resolve<GlobalAppSettings>().GetSnapshot()).As<IGlobalAppSettingsSnapshot>();
        builder.RegisterModule<SettingsModule>();
        builder.RegisterModule<ManicTimeAuthenticationModule>();
        builder.RegisterType<LicenseDataProvider>().SingleInstance();
        builder.RegisterType<RequestTypeCache>().SingleInstance();
        // IServiceProvider wraps whichever lifetime scope resolves it, so inside a request it sees
        // the request's scope.
        builder.Register(c => new AutofacServiceProvider(c.Resolve<ILifetimeScope>())).As<IServiceProvider>();
        // Each listed type is registered as itself and as all of its interfaces, with one shared
        // instance per container.
        builder.RegisterTypes(typeof(UserService), typeof(UserDatabase), typeof(ServerRoleDatabase), typeof(TeamDatabase), typeof(TeamMembersChecker),
                typeof(LeaveService), typeof(LeaveTypeDatabase), typeof(AnnualLeaveDatabase), typeof(WindowsUserFinder), typeof(TimelineService),
                typeof(ScreenshotsDiagnosticsService), typeof(MultitenancySettings), typeof(NotificationService), typeof(TagCombinationListDatabase),
                typeof(AssignmentUpdaterFactory), typeof(AssignmentReader), typeof(ApplicationSettingsManager), typeof(GroupFilter),
                typeof(GroupOperationsReader), typeof(LicenseCountCacheUpdater), typeof(VisibleUsersChecker))
            .AsSelf().AsImplementedInterfaces().SingleInstance();
        // ServerStartTests expects IActiveDirectoryApi to be registered only on Windows.
        builder.RegisterActiveDirectory();
        return builder.Build();
    }

    /// <summary>
    /// The data-protection files are encrypted with a key and IV made once for the data folder and
    /// kept in it, so a restart reads the same keys back.
    /// </summary>
    private static void SetXmlEncryptionKey(string dataDir)
    {
        // The file holds 48 random bytes: the first 32 are the key and the remaining 16 are the
        // IV. The file is written only when absent, so a restart over the same folder reads back
        // the same key and IV.
        var keyFile = Path.Combine(dataDir, "DataProtection.key");
        if (!File.Exists(keyFile))
        {
            File.WriteAllBytes(keyFile, RandomNumberGenerator.GetBytes(48));
        }

        var keyAndIv = File.ReadAllBytes(keyFile);
        // A file shorter than 32 bytes makes this range throw; a file longer than 48 bytes gives a
        // longer IV.
        XmlEncryption.SetKey(keyAndIv[..32]);
        XmlEncryption.SetIv(keyAndIv[32..]);
    }
}
