/*
 * Adds the middleware that authenticates UI requests needing non-default access.
 */
using Microsoft.AspNetCore.Builder;

namespace Oblatix.ManicTime.Server.Ui;

public static class UiConfigurationExtensions
{
   public static IApplicationBuilder UseUi(this IApplicationBuilder app)
   {
      return app.UseMiddleware<UiRequestAuthenticationMiddleware>();
   }
}
