/*
 * Exercises AdminApi directly on a per-test JSON data file, with "admin" as the caller of every
 * call. The second argument of a write is a transaction id, or null to write at once. Persistence
 * is checked by opening a new AdminApi on the same file and reading back through it. Writes made
 * under a transaction stay hidden until commit and are dropped on rollback, and an unknown
 * transaction id throws on writes but only returns false on rollback.
 */
using Belnolia.Api.Admin;
using Belnolia.Api.Admin.Data;
using Belnolia.Api.Admin.Models;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace BackEnd.Tests
{
    public class AdminApiTests : IDisposable
    {
        /// <summary>
        /// A fresh file for each test instance, removed in Dispose, so one test's data never leaks
        /// into another.
        /// </summary>
        readonly string file = Path.Combine(Path.GetTempPath(), "admin-" + Guid.NewGuid().ToString("N") + ".json");

        public void Dispose()
        {
            if (File.Exists(file))
                File.Delete(file);
        }

        [Fact]
        public void EntityRoundTripsThroughTheDataFile()
        {
            var api = new AdminApi(file);
            var user = api.CreateUser("admin", null, new UserCreationData { Description = "Jane" });
            var agent = api.CreateAgent("admin", null, new AgentCreationData { Description = "agent 7", User = new Identifier { Id = user.Id } });

            // Reading through a new AdminApi shows that the agent, and its link to the user, were
            // written to the file and not only kept in memory.
            var reloaded = new AdminApi(file).GetAgent("admin", agent.Id);
            Assert.Equal("agent 7", reloaded.Description);
            Assert.Equal(user.Id, reloaded.User.Id);
            Assert.Equal(new[] { agent.Id }, new AdminApi(file).GetAgentsList("admin").Select(a => a.Id));
        }

        [Fact]
        public void TransactionWritesAreSeenOnlyAfterCommit()
        {
            var api = new AdminApi(file);
            var transaction = api.CreateTransaction("admin");
            var skill = api.CreateSkill("admin", transaction.Id, new SkillCreationData { Description = "french" });

            // The staged skill is missing from both the single read and the list until the commit.
            Assert.Null(api.GetSkill("admin", skill.Id));
            Assert.Empty(api.GetSkillsList("admin"));
            Assert.True(api.CommitTransaction("admin", transaction.Id));
            Assert.Equal("french", new AdminApi(file).GetSkill("admin", skill.Id).Description);
            // A second commit of the same id returns false, so a committed transaction no longer
            // exists.
            Assert.False(api.CommitTransaction("admin", transaction.Id));
        }

        [Fact]
        public void RollbackUndoesTheTransactionWrites()
        {
            var api = new AdminApi(file);
            var team = api.CreateTeam("admin", null, new TeamCreationData { Description = "blue" });
            var transaction = api.CreateTransaction("admin");
            // A delete and then an update of the same team are both staged in one transaction, and
            // the rollback must undo both.
            Assert.True(api.DeleteTeam("admin", transaction.Id, team.Id, t => true, false));
            api.UpdateTeam("admin", transaction.Id, team.Id, new TeamData { Description = "red" }, t => true);

            Assert.True(api.RollbackTransaction("admin", transaction.Id));
            Assert.Equal("blue", api.GetTeam("admin", team.Id).Description);
            // After the rollback the transaction is gone from the list as well.
            Assert.Empty(api.GetTransactionsList("admin"));
        }

        [Fact]
        public void UnknownTransactionIsAnArgumentError()
        {
            var api = new AdminApi(file);
            Assert.Throws<ArgumentException>(() => api.CreateQueue("admin", "nope", new QueueCreationData()));
            Assert.False(api.RollbackTransaction("admin", "nope"));
        }

        [Fact]
        public void UpdateChangesOnlyTheSetProperties()
        {
            var api = new AdminApi(file);
            var prompt = api.CreatePrompt("admin", null, new PromptCreationData { Description = "hello", MediaPath = "hello.wav" });
            // The JSON sets only MediaPath, to null. Deserializing with ApiHelper.ContractResolver
            // lets the update tell a property set to null from one left out.
            var data = JsonConvert.DeserializeObject<PromptData>("{\"MediaPath\":null}", new JsonSerializerSettings { ContractResolver = ApiHelper.ContractResolver });

            var updated = api.UpdatePrompt("admin", null, prompt.Id, data, p => true);
            Assert.Equal("hello", updated.Description);
            // Description was absent from the data and keeps "hello", while MediaPath was set to
            // null and is cleared.
            Assert.Null(updated.MediaPath);
        }

        [Fact]
        public void DeleteOfALinkedObjectNeedsCascade()
        {
            var api = new AdminApi(file);
            var agent = api.CreateAgent("admin", null, new AgentCreationData());
            var skill = api.CreateSkill("admin", null, new SkillCreationData());
            Assert.NotNull(api.CreateOrUpdateAgentSkill("admin", null, agent.Id, skill.Id, new AgentSkillData(), s => true));
            Assert.Equal(new[] { agent.Id }, api.GetSkillAgentsList("admin", skill.Id).Select(a => a.Id));

            // Without cascade, deleting a skill that an agent is linked to throws. With cascade it
            // succeeds and removes the agent's link too.
            Assert.Throws<ArgumentException>(() => api.DeleteSkill("admin", null, skill.Id, s => true, false));
            Assert.True(api.DeleteSkill("admin", null, skill.Id, s => true, true));
            Assert.Empty(api.GetAgentSkillsList("admin", agent.Id));
        }

        [Fact]
        public void LinkToAnUnknownObjectIsNotMade()
        {
            var api = new AdminApi(file);
            var role = api.CreateRole("admin", null, new RoleCreationData());
            // Linking the role to an unknown user "ghost" returns null and makes no link. Listing
            // the roles of that unknown user also gives null, not an empty list.
            Assert.Null(api.CreateRoleUser("admin", null, role.Id, "ghost"));
            Assert.Null(api.GetUserRolesList("admin", "ghost"));
        }
    }
}
