using Autofac;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime;

/// <summary>
/// Registers the parts of the server's own sign-in: the data-protection key store that signs its
/// tokens.
/// </summary>
public class ManicTimeAuthenticationModule : Module
{
   protected override void Load(ContainerBuilder builder)
   {
      builder.RegisterType<FileXmlRepository>().SingleInstance();
   }
}
