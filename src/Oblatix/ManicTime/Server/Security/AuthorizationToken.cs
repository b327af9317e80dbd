namespace Oblatix.ManicTime.Server.Security;

public enum Operation
{
   ViewUsers,
   EditScreenshotsSettings,
   CreateSetup
}

public enum Roles
{
   SysAdmin,
   PowerUser,
   User,
   Reporter
}

/// <summary>
/// The operations a user may do, from the user's server roles: SysAdmin every operation, PowerUser
/// ViewUsers, the other roles none.
/// </summary>
public class AuthorizationToken
{
   public static readonly AuthorizationToken NotSet = new([]);

   private readonly HashSet<Operation> _operations;

   private AuthorizationToken(IEnumerable<Operation> operations)
   {
      _operations = operations.ToHashSet();
   }

   public static AuthorizationToken FromRoles(IEnumerable<Roles> roles) => new(roles.SelectMany(role => role switch
   {
      Roles.SysAdmin => Enum.GetValues<Operation>(),
      Roles.PowerUser => [Operation.ViewUsers],
      _ => []
   }));

   public bool IsAuthorized(Operation operation) => _operations.Contains(operation);

   /// <summary>
   /// Throws UnauthorizedAccessException, which the server answers with 403.
   /// </summary>
   public void AssertAuthorized(Operation operation)
   {
      if (!IsAuthorized(operation))
      {
         throw new UnauthorizedAccessException($"Operation {operation} is not allowed.");
      }
   }
}
