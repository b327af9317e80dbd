/*
 * Registers WindowsActiveDirectoryApi as the single shared IActiveDirectoryApi on Windows only;
 * other hosts get no registration here.
 */
using System;
using Autofac;

namespace Oblatix.ManicTime.Server.ActiveDirectory;

public static class ActiveDirectoryConfigurationExtensions
{
    public static ContainerBuilder RegisterActiveDirectory(this ContainerBuilder builder)
    {
        if (OperatingSystem.IsWindows())
        {
            builder.RegisterType<WindowsActiveDirectoryApi>().As<IActiveDirectoryApi>().SingleInstance();
        }

        return builder;
    }
}

public record ActiveDirectoryDomain(string Name);
