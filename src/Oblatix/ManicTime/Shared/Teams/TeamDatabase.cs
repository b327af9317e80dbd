/*
 * Keeps teams in the LiteDB "teams" collection, each document holding its members' user ids.
 * Creating inserts a team and LiteDB gives it an id. Adding a user loads the team, appends a
 * member and writes the whole document back through SaveAsync.
 */
using LiteDB;

namespace Oblatix.ManicTime.Shared.Teams;

public class TeamData
{
   public string DisplayName { get; set; }
   public string Description { get; set; }
}

public class Team : TeamData
{
   /// <summary>
   /// Auto-increments the id on insert; Insert sets it on the same object, so CreateAsync returns
   /// the team with its id.
   /// </summary>
   [BsonId(true)]
   public int TeamId { get; set; }
   public List<TeamMember> Members { get; set; } = [];

   public Team RemoveMember(int userId)
   {
      // Removes every entry for that user, in memory only, until the team is saved.
      Members.RemoveAll(m => m.UserId == userId);
      return this;
   }
}

public class TeamMember
{
   public int UserId { get; set; }
}

public class TeamDatabase(LiteDatabase database)
{
   private readonly ILiteCollection<Team> _teams = database.GetCollection<Team>("teams");

   public Task<Team> CreateAsync(TeamData data, CancellationToken cancellationToken)
   {
      var team = new Team { DisplayName = data.DisplayName, Description = data.Description };
      _teams.Insert(team);
      return Task.FromResult(team);
   }

   public Task AddUserAsync(int teamId, int userId, CancellationToken cancellationToken)
   {
      var team = _teams.FindById(teamId);
      team.Members.Add(new TeamMember { UserId = userId });
      return SaveAsync(team, cancellationToken);
   }

   public Task<Team[]> GetAllAsync(CancellationToken cancellationToken) => Task.FromResult(_teams.FindAll().ToArray());

   /// <summary>
   /// Enumerates the same rows as GetAllAsync, as an async sequence.
   /// </summary>
   public IAsyncEnumerable<Team> ReadAsync(CancellationToken cancellationToken) => _teams.FindAll().ToAsyncEnumerable();

   public Task SaveAsync(Team team, CancellationToken cancellationToken) => Task.FromResult(_teams.Update(team));
}
