namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// The stored users. Marked-as-deleted users are left out unless a query asks for them.
/// </summary>
public interface IUserDatabase
{
   Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken);

   /// <summary>
   /// Stores a new user (UserId 0) with a new id, or replaces the stored one.
   /// </summary>
   Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken);

   Task<ServerUser> UpdateAsync(ServerUser user, CancellationToken cancellationToken) => SaveAsync(user, cancellationToken);

   Task DeleteAsync(int userId, CancellationToken cancellationToken);

   async Task<ServerUser> GetByUsername(string username, CancellationToken cancellationToken) =>
      (await GetAllUsersAsync(cancellationToken)).FirstOrDefault(u => u.Username == username);

   Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken) => GetAsync(UserDatabaseQuery.All, cancellationToken);

   Task<ServerUser[]> GetAll(CancellationToken cancellationToken) => GetAllUsersAsync(cancellationToken);

   /// <summary>
   /// Active users, only those with the given ids when any are given.
   /// </summary>
   async Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds) =>
      (await GetAsync(userIds.Length == 0 ? UserDatabaseQuery.All : UserDatabaseQuery.All.WithUserIds(userIds), cancellationToken))
      .Where(u => u.IsActive).ToArray();

   /// <summary>
   /// Counts archived users too.
   /// </summary>
   async Task<int> GetUserCountIgnoringLoginDisabledAsync(CancellationToken cancellationToken) =>
      (await GetAllUsersAsync(cancellationToken)).Length;
}

public record UserDatabaseQuery
{
   public static readonly UserDatabaseQuery All = new();

   public bool IncludeArchived { get; init; } = true;
   public bool IncludeMarkedAsDeleted { get; init; }
   public int[] UserIds { get; init; }
   public string UserType { get; init; }
   public string UserKey { get; init; }

   public UserDatabaseQuery WithUserIds(params int[] userIds) => this with { UserIds = userIds };

   public UserDatabaseQuery WithUserId(int userId) => WithUserIds(userId);

   public UserDatabaseQuery WithUserTypeAndKey(string userType, string userKey) => this with { UserType = userType, UserKey = userKey };

   public bool Matches(ServerUser user) =>
      (IncludeArchived || !user.Archived) && (IncludeMarkedAsDeleted || !user.Deleted) && (UserIds == null || UserIds.Contains(user.UserId))
      && (UserType == null || user.UserType == UserType) && (UserKey == null || user.UserKey == UserKey);
}
