using Autofac;
using Oblatix.ManicTime.Server.Security;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime;

/// <summary>
/// Registers the parts of the server's own sign-in: the data-protection key store that signs its
/// tokens, the password and token makers, and the user context.
/// </summary>
public class ManicTimeAuthenticationModule : Module
{
   protected override void Load(ContainerBuilder builder)
   {
      builder.RegisterType<FileXmlRepository>().SingleInstance();
      builder.RegisterTypes(typeof(PasswordHasher), typeof(TokenGenerator)).SingleInstance();
      builder.RegisterType<UserContextAccessor>().AsImplementedInterfaces().SingleInstance();
   }
}
