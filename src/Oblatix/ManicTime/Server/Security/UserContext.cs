using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// Who a piece of work runs for: the user, what the user may do and the settings scopes it reads.
/// One context is current per request, or per scope made by IUserContextScopeFactory.
/// </summary>
public record UserContext(ServerUser User, AuthorizationToken Token, SettingsScope[] SettingsScopes)
{
   private static readonly AsyncLocal<UserContext> CurrentContext = new();

   public static UserContext Current
   {
      get => CurrentContext.Value;
      internal set => CurrentContext.Value = value;
   }
}

public interface IUserAccessor
{
   ServerUser User { get; }
}

public interface IAuthorizationTokenAccessor
{
   AuthorizationToken Token { get; }
}

public interface IUserContextScopeFactory
{
   /// <summary>
   /// Makes the context current until the scope is disposed; the previous one is current again
   /// afterwards.
   /// </summary>
   IDisposable Create(UserContext userContext);
}

public class UserContextAccessor : IUserAccessor, IAuthorizationTokenAccessor, IUserContextScopeFactory
{
   public ServerUser User => UserContext.Current?.User;

   public AuthorizationToken Token => UserContext.Current?.Token ?? AuthorizationToken.NotSet;

   public IDisposable Create(UserContext userContext)
   {
      var previous = UserContext.Current;
      UserContext.Current = userContext;
      return new Scope(previous);
   }

   private sealed class Scope(UserContext previous) : IDisposable
   {
      public void Dispose() => UserContext.Current = previous;
   }
}
