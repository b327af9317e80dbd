/*
 * Starts the real app through Program.BuildApp on a port the OS picks, reads the bound address
 * back to build the client, and on dispose stops the host and removes the data folder if it made
 * that folder itself. Start makes a new temp folder; StartIn uses a given folder and leaves it in
 * place, so a test can restart a server over the same data.
 */
using Autofac;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace Server.Tests;

/// <summary>
/// The server as the start builds it, on a free port of 127.0.0.1 and a fresh data folder.
/// </summary>
public sealed class TestServer : IAsyncDisposable
{
    public string DataDir { get; }
    public WebApplication App { get; }
    public HttpClient Client { get; }
    /// <summary>
    /// The lifetime scope the host resolves from, a child of the container that Program builds.
    /// </summary>
    public ILifetimeScope Container => App.Services.GetRequiredService<ILifetimeScope>();

    private readonly bool _ownsDataDir;

    private TestServer(string dataDir, string[] settings, bool ownsDataDir)
    {
        DataDir = dataDir;
        _ownsDataDir = ownsDataDir;
        // Port 0 lets the OS pick a free port. The extra settings come last, so they can override
        // these defaults.
        App = Program.BuildApp(["--urls", "http://127.0.0.1:0", "--DataDir", dataDir, "--Logging:LogLevel:Default", "Warning", .. settings]);
        App.StartAsync().GetAwaiter().GetResult();
        // The real port is only known after StartAsync, and is read from the addresses feature.
        var address = App.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        Client = new HttpClient { BaseAddress = new Uri(address) };
    }

    public static TestServer Start(params string[] settings) => new(NewDataDir(), settings, true);

    public static TestServer StartIn(string dataDir, params string[] settings) => new(dataDir, settings, false);

    public static string NewDataDir() => Directory.CreateTempSubdirectory("server-tests-").FullName;

    public T Resolve<T>() where T : notnull => Container.Resolve<T>();

    /// <summary>
    /// The folder is deleted only after the host and its container are disposed, which also
    /// disposes the database over Server.db.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Client.Dispose();
        await App.StopAsync();
        await App.DisposeAsync();
        if (_ownsDataDir)
            Directory.Delete(DataDir, true);
    }
}
