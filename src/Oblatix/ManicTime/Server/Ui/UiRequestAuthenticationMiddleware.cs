/*
 * Runs for each HTTP request. When the request is routed to the Post action of the UiRequests
 * controller with a requestName route value, it looks that name up in the RequestTypeCache. If the
 * type carries a UiRequestAttribute whose access is not Default, it authenticates the caller with
 * the default authorization policy. In every case the request then goes on to the next delegate.
 */
using System.Reflection;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Ui;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Policy;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.ManicTime.Server.Ui;

public class UiRequestAuthenticationMiddleware
{
   private readonly RequestDelegate _next;

   public UiRequestAuthenticationMiddleware(RequestDelegate next)
   {
      _next = next;
   }

   public async Task Invoke(HttpContext context)
   {
      var requestName = GetUiRequestName(context.GetRouteData());
      if (requestName != null)
      {
         await AuthenticateUiRequestAsync(context, requestName);
      }

      await _next(context);
   }

   private static string? GetUiRequestName(RouteData routeData)
   {
      var controller = routeData.Values["controller"] as string;
      var action = routeData.Values["action"] as string;
      // All three route values must match. A missing or non-string requestName gives null, and
      // authentication is skipped.
      if (controller == "UiRequests" && action == "Post" && routeData.Values["requestName"] is string requestName)
      {
         return requestName;
      }

      return null;
   }

   private static async Task AuthenticateUiRequestAsync(HttpContext context, string requestName)
   {
      var type = context.RequestServices.GetRequiredService<RequestTypeCache>().GetType(requestName);
      var attribute = type?.GetCustomAttribute<UiRequestAttribute>(false);
      // Nothing is done when the name is unknown to the cache, when the type has no attribute of
      // its own (inherited ones are ignored), or when its access is Default.
      if (attribute == null || attribute.Access == UiRequestAccess.Default)
      {
         return;
      }

      var policyProvider = context.RequestServices.GetRequiredService<IAuthorizationPolicyProvider>();
      var policy = await policyProvider.GetDefaultPolicyAsync();
      var policyEvaluator = context.RequestServices.GetRequiredService<IPolicyEvaluator>();
      // Runs the default policy's authentication schemes against the context. The returned result
      // is not used here.
      await policyEvaluator.AuthenticateAsync(policy, context);
   }
}
