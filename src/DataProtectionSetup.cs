/*
 * Registers ASP.NET Core data protection on hosts other than Windows, keeping key XML in the
 * FileXmlRepository resolved from the Autofac container and setting NullXmlEncryptor as the key
 * XML encryptor.
 */
using System;
using Autofac;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.XmlEncryption;
using Microsoft.Extensions.DependencyInjection;

internal static class DataProtectionSetup
{
    public static void AddDataProtectionWithContainer(this IServiceCollection services, IContainer autoFacContainer)
    {
        // On Windows the method returns before any data protection services are added.
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        services
            .AddDataProtection()
            .AddKeyManagementOptions(options => {
                options.XmlEncryptor = new NullXmlEncryptor();
                options.XmlRepository = autoFacContainer.Resolve<FileXmlRepository>();
            });
    }
}
