/*
 * Registers the license resolver and the license settings updater with Autofac, each as one shared
 * instance.
 */
using Autofac;

public class SettingsModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<LicenseResolver>().SingleInstance();
        builder.RegisterType<LicenseSettingsUpdater>().SingleInstance();
    }
}
