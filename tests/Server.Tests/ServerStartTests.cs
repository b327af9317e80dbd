/*
 * Checks the whole start path: an unknown route answers 404, disposing the server signals that the
 * host has stopped, and Active Directory services are registered only on Windows.
 */
using System.Net;
using Oblatix.ManicTime.Server.ActiveDirectory;
using Autofac;

namespace Server.Tests;

public class ServerStartTests
{
    [Fact]
    public async Task ServesUnknownPathAsNotFoundAndStops()
    {
        var server = TestServer.Start();
        var stopped = server.App.Lifetime.ApplicationStopped;
        var response = await server.Client.GetAsync("no-such-path");
        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        await server.DisposeAsync();
        Assert.True(stopped.IsCancellationRequested);
    }

    [Fact]
    public async Task RegistersActiveDirectoryOnlyOnWindows()
    {
        await using var server = TestServer.Start();
        // Container is the host's child scope, which still sees the registrations made in
        // Program.BuildContainer.
        Assert.Equal(OperatingSystem.IsWindows(), server.Container.IsRegistered<IActiveDirectoryApi>());
    }
}
