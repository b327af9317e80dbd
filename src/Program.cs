using System.Security.Cryptography;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using LiteDB;
using Oblatix.ManicTime.Server.ActiveDirectory;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Server.Authentication.ManicTime;
using Oblatix.ManicTime.Server.Ui;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Mediator;

/// <summary>
/// Starts the server: one Autofac container holds the server's classes, and the web host resolves
/// from a scope of that container, so both share the same instances.
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        BuildApp(args).Run();
    }

    public static WebApplication BuildApp(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var container = BuildContainer(builder.Configuration);
        SetXmlEncryptionKey(container.Resolve<IGlobalAppSettingsSnapshot>().DataDir());

        builder.Host.UseServiceProviderFactory(new AutofacChildLifetimeScopeServiceProviderFactory(container.BeginLifetimeScope));
        builder.Services.AddDataProtectionWithContainer(container);
        builder.Services.AddControllers().AddApplicationPart(typeof(Program).Assembly).AddNewtonsoftJson();
        builder.Services.AddApplicationInsightsTelemetry();
        builder.Services.Configure<AppInsightsSamplingSettings>(builder.Configuration.GetSection("AppInsightsSampling"));
        builder.Services.AddAuthentication();

        var app = builder.Build();
        app.Lifetime.ApplicationStopped.Register(container.Dispose);
        app.UseRouting();
        app.UseAuthentication();
        app.UseUi();
        app.UseAuthorization();
        app.ConfigureAppInsights();
        app.MapControllers();
        return app;
    }

    public static IContainer BuildContainer(IConfiguration configuration)
    {
        var dataDir = configuration["DataDir"] ?? throw new InvalidOperationException("DataDir is not set.");
        Directory.CreateDirectory(dataDir);

        var builder = new ContainerBuilder();
        builder.RegisterInstance(configuration);
        builder.RegisterInstance(LoggerFactory.Create(logging => logging.AddConfiguration(configuration.GetSection("Logging")).AddConsole()));
        builder.RegisterGeneric(typeof(Logger<>)).As(typeof(ILogger<>));
        builder.Register(_ => new LiteDatabase(Path.Combine(dataDir, "Server.db"))).SingleInstance();
        builder.RegisterType<GlobalAppSettings>().SingleInstance();
        builder.Register(c => c.Resolve<GlobalAppSettings>().GetSnapshot()).As<IGlobalAppSettingsSnapshot>();
        builder.RegisterModule<SettingsModule>();
        builder.RegisterModule<ManicTimeAuthenticationModule>();
        builder.RegisterType<LicenseDataProvider>().SingleInstance();
        builder.RegisterType<RequestTypeCache>().SingleInstance();
        builder.RegisterActiveDirectory();
        return builder.Build();
    }

    /// <summary>
    /// The data-protection files are encrypted with a key and IV made once for the data folder and
    /// kept in it, so a restart reads the same keys back.
    /// </summary>
    private static void SetXmlEncryptionKey(string dataDir)
    {
        var keyFile = Path.Combine(dataDir, "DataProtection.key");
        if (!File.Exists(keyFile))
        {
            File.WriteAllBytes(keyFile, RandomNumberGenerator.GetBytes(48));
        }

        var keyAndIv = File.ReadAllBytes(keyFile);
        XmlEncryption.SetKey(keyAndIv[..32]);
        XmlEncryption.SetIv(keyAndIv[32..]);
    }
}
