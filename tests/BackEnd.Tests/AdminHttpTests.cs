/*
 * Drives the admin REST API through its full HTTP pipeline. Each instance loads an ApiApplication
 * in its own domain, takes its data file from the application settings, and calls it through an
 * in-process HttpClient carrying the token of jane. Send builds a request from a method, a path
 * and an optional body. Json parses a response body, giving null when it is empty, and Create
 * posts, asserts 201 and returns the new Id. The tests cover create, read, update, replace and
 * delete, links seen from both ends, nested resources, partial updates, transactions, validation
 * errors, 404s and authentication.
 */
using Belnolia.Api;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Xunit;
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Configuration;

namespace BackEnd.Tests
{
    /// <summary>The admin REST API through the whole pipeline: middleware, Web API, controllers, admin data.</summary>
    public class AdminHttpTests : IDisposable
    {
        /// <summary>A domain authentication provider whose tokens read "token-of-{user}".</summary>
        class TokenProvider : IAuthenticationProvider
        {
            public IUserCredentials Authenticate(IHttpRequest request) { return null; }
            public int RequestAuthentication(IHttpRequest request) { return 401; }
            public string SignAuthentication(IUserCredentials user) { return "token-of-" + user.UserId; }
            /// <summary>
            /// The prefix "token-of-" is 9 characters, so "token-of-jane" reads as "jane". A token
            /// without the prefix, such as "forged", reads as nobody.
            /// </summary>
            public string ReadIdentity(string token) { return token.StartsWith("token-of-") ? token.Substring(9) : null; }
        }

        readonly string file = Path.Combine(Path.GetTempPath(), "admin-http-" + Guid.NewGuid().ToString("N") + ".json");
        readonly ApiApplication application;
        readonly HttpClient client;

        public AdminHttpTests()
        {
            var domain = new ApplicationDomain("acme");
            var application = new ApiApplication(domain, new HttpDomainSettings(domain) { AuthenticationProvider = new TokenProvider() });
            var definition = new HttpApplicationSettings("admin", domain);
            // The data file is given in the application's own settings before Load, and no
            // AdminAccess is placed in the domain.
            definition.Settings[ApiApplication.AdminDataFileSetting] = file;
            application.Load("admin", definition);
            application.Start();
            this.application = application;
            // The handler is not owned by the client. Dispose therefore disposes the client first
            // and then unloads the application.
            client = new HttpClient(application.Handler, false) { BaseAddress = new Uri("http://127.0.0.1/admin/") };
            // Set as a default header, so every request carries it unless a test changes it on
            // this instance's client.
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "token-of-jane");
        }

        public void Dispose()
        {
            client.Dispose();
            application.Unload();
            if (File.Exists(file))
                File.Delete(file);
        }

        HttpResponseMessage Send(string method, string path, object body = null)
        {
            var request = new HttpRequestMessage(new HttpMethod(method), path);
            if (body != null)
                request.Content = new StringContent(body is string ? (string)body : JObject.FromObject(body).ToString(), Encoding.UTF8, "application/json");
            return client.SendAsync(request).Result;
        }

        static JToken Json(HttpResponseMessage response)
        {
            var text = response.Content.ReadAsStringAsync().Result;
            // An empty body, as after a 204, gives null instead of a parse error.
            return text.Length == 0 ? null : JToken.Parse(text);
        }

        string Create(string path, object body)
        {
            var response = Send("POST", path, body);
            Assert.Equal(HttpStatusCode.Created, response.StatusCode);
            // Asserting Created here makes every Create also a check that creation answered 201.
            return (string)Json(response)["Id"];
        }

        [Theory]
        [InlineData("skills")]
        [InlineData("teams")]
        [InlineData("queues")]
        [InlineData("pauses")]
        [InlineData("campaigns")]
        [InlineData("locations")]
        [InlineData("resources")]
        [InlineData("carriers")]
        [InlineData("answeringmachinedetectors")]
        [InlineData("processors")]
        [InlineData("plannings")]
        [InlineData("phones")]
        [InlineData("addressbooks")]
        [InlineData("roles")]
        [InlineData("qualifications")]
        [InlineData("prompts")]
        public void ResourceGroupListGetCreateUpdateReplaceDelete(string group)
        {
            // POST to the collection creates the resource, answers 201 and returns a Location that
            // ends with the group and the new id.
            var created = Send("POST", group, new { Description = "first" });
            Assert.Equal(HttpStatusCode.Created, created.StatusCode);
            var id = (string)Json(created)["Id"];
            Assert.EndsWith("/admin/" + group + "/" + id, created.Headers.Location.AbsolutePath);

            Assert.Equal("first", (string)Json(Send("GET", group + "/" + id))["Description"]);
            // POST to an existing id updates it with 200, and PUT to an existing id replaces it
            // with 200.
            Assert.Equal(HttpStatusCode.OK, Send("POST", group + "/" + id, new { Description = "second" }).StatusCode);
            Assert.Equal("second", (string)Json(Send("GET", group + "/" + id))["Description"]);
            Assert.Equal(HttpStatusCode.OK, Send("PUT", group + "/" + id, new { Description = "third" }).StatusCode);
            // PUT to an unknown id creates the resource under that id, here "other-" plus the
            // first id, and answers 201.
            Assert.Equal(HttpStatusCode.Created, Send("PUT", group + "/other-" + id, new { Description = "fourth" }).StatusCode);
            // Both sides are sorted ordinally, so the check ignores the order of the list.
            Assert.Equal(new[] { id, "other-" + id }.OrderBy(s => s, StringComparer.Ordinal), Json(Send("GET", group)).Select(s => (string)s["Id"]).OrderBy(s => s, StringComparer.Ordinal));

            // After a delete, both GET and a second DELETE answer 404.
            Assert.Equal(HttpStatusCode.NoContent, Send("DELETE", group + "/" + id).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, Send("GET", group + "/" + id).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, Send("DELETE", group + "/" + id).StatusCode);
        }

        [Fact]
        public void UsersAndAgentsAreCreatedAndListed()
        {
            var userId = Create("users", new { Description = "Jane", Profile = new { Uri = "http://127.0.0.1/admin/userprofiles/p1" } });
            Assert.Equal("p1", (string)Json(Send("GET", "users/" + userId))["Profile"]["Id"]);

            var agentId = Create("agents", new { Description = "agent 7", User = new { Uri = "http://127.0.0.1/admin/users/" + userId } });
            var agents = Json(Send("GET", "agents"));
            Assert.Equal(agentId, (string)agents.Single()["Id"]);
            // List entries carry a Uri built from the request's base address and the agent's id.
            Assert.Equal("http://127.0.0.1/admin/agents/" + agentId, (string)agents.Single()["Uri"]);
            Assert.Equal(userId, (string)Json(Send("GET", "agents/" + agentId))["User"]["Id"]);
            // PUT to the unknown id u2 creates it with 201, and POST then updates it with 200.
            Assert.Equal(HttpStatusCode.Created, Send("PUT", "users/u2", new { Description = "Joe" }).StatusCode);
            Assert.Equal(HttpStatusCode.OK, Send("POST", "users/u2", new { Description = "Joseph" }).StatusCode);
        }

        [Fact]
        public void AgentLinksAreSeenFromBothEnds()
        {
            var agentId = Create("agents", new { Description = "a" });
            var skillId = Create("skills", new { Description = "s" });
            var teamId = Create("teams", new { Description = "t" });
            // A language is created from its LanguageCode; a language posted without one is
            // refused in the validation test.
            var languageId = Create("languages", new { LanguageCode = "fr" });

            // Each link is made from one end, using POST or PUT depending on the route, and read
            // from the other end.
            Assert.Equal(HttpStatusCode.Created, Send("POST", "agents/" + agentId + "/skills/" + skillId, new { }).StatusCode);
            Assert.Equal(HttpStatusCode.Created, Send("PUT", "teams/" + teamId + "/agents/" + agentId, new { }).StatusCode);
            Assert.Equal(HttpStatusCode.Created, Send("POST", "languages/" + languageId + "/agents/" + agentId, new { }).StatusCode);
            Assert.Equal(agentId, (string)Json(Send("GET", "skills/" + skillId + "/agents")).Single()["Id"]);
            Assert.Equal(teamId, (string)Json(Send("GET", "agents/" + agentId + "/teams")).Single()["Id"]);
            // The agent-skill route returns the link object, whose Skill names the skill.
            Assert.Equal(skillId, (string)Json(Send("GET", "agents/" + agentId + "/skills/" + skillId))["Skill"]["Id"]);
            Assert.Equal(languageId, (string)Json(Send("GET", "agents/" + agentId + "/languages")).Single()["Id"]);

            // Links are deleted from the end opposite to the one that made them, and both ends
            // then list nothing.
            Assert.Equal(HttpStatusCode.NoContent, Send("DELETE", "skills/" + skillId + "/agents/" + agentId).StatusCode);
            Assert.Equal(HttpStatusCode.NoContent, Send("DELETE", "teams/" + teamId + "/agents/" + agentId).StatusCode);
            Assert.Equal(HttpStatusCode.NoContent, Send("DELETE", "languages/" + languageId + "/agents/" + agentId).StatusCode);
            Assert.Empty(Json(Send("GET", "agents/" + agentId + "/skills")));
            Assert.Empty(Json(Send("GET", "agents/" + agentId + "/teams")));
        }

        [Fact]
        public void QueueTeamsRoleUsersAndCarrierResourcesAreLinked()
        {
            var queueId = Create("queues", new { Description = "q" });
            var teamId = Create("teams", new { Description = "t" });
            // The queue-team link is made from the queue side, read and deleted from the team
            // side, and then checked empty from the queue side.
            Assert.Equal(HttpStatusCode.Created, Send("PUT", "queues/" + queueId + "/teams/" + teamId, new { }).StatusCode);
            Assert.Equal(queueId, (string)Json(Send("GET", "teams/" + teamId + "/queues")).Single()["Id"]);
            Assert.Equal(HttpStatusCode.NoContent, Send("DELETE", "teams/" + teamId + "/queues/" + queueId).StatusCode);
            Assert.Empty(Json(Send("GET", "queues/" + queueId + "/teams")));

            var roleId = Create("roles", new { Description = "r" });
            var userId = Create("users", new { Description = "u" });
            // The role-user and carrier-resource links are made with POST and no body, so Send
            // sends no content.
            Assert.Equal(HttpStatusCode.Created, Send("POST", "roles/" + roleId + "/users/" + userId).StatusCode);
            Assert.Equal(roleId, (string)Json(Send("GET", "users/" + userId + "/roles")).Single()["Id"]);
            Assert.Equal(HttpStatusCode.NoContent, Send("DELETE", "roles/" + roleId + "/users/" + userId).StatusCode);
            Assert.Empty(Json(Send("GET", "users/" + userId + "/roles")));

            var carrierId = Create("carriers", new { Description = "c" });
            var resourceId = Create("resources", new { Description = "r" });
            Assert.Equal(HttpStatusCode.Created, Send("POST", "carriers/" + carrierId + "/resources/" + resourceId).StatusCode);
            Assert.Equal(carrierId, (string)Json(Send("GET", "resources/" + resourceId + "/carriers")).Single()["Id"]);
            Assert.Equal(HttpStatusCode.NoContent, Send("DELETE", "resources/" + resourceId + "/carriers/" + carrierId).StatusCode);
        }

        [Fact]
        public void LocationsKeepResourcesAndPartlyUpdatedTransportCosts()
        {
            var here = Create("locations", new { Description = "here" });
            var there = Create("locations", new { Description = "there" });
            var resourceId = Create("resources", new { Description = "r" });
            Assert.Equal(HttpStatusCode.Created, Send("PUT", "locations/" + here + "/resources/" + resourceId).StatusCode);
            Assert.Equal(resourceId, (string)Json(Send("GET", "locations/" + here + "/resources")).Single()["Id"]);

            // PUT sets only SourceCost, and the POST that follows sets only DestinationCost. The
            // GET showing 1.5 and 2.5 proves the POST left SourceCost untouched.
            Assert.Equal(HttpStatusCode.Created, Send("PUT", "locations/" + here + "/transportcosts/" + there, new { SourceCost = 1.5 }).StatusCode);
            Send("POST", "locations/" + here + "/transportcosts/" + there, new { DestinationCost = 2.5 });
            var cost = Json(Send("GET", "locations/" + here + "/transportcosts/" + there));
            Assert.Equal(1.5, (double)cost["SourceCost"]);
            Assert.Equal(2.5, (double)cost["DestinationCost"]);
            // Transport costs are listed under the source location, each under the id of its
            // destination.
            Assert.Equal(there, (string)Json(Send("GET", "locations/" + here + "/transportcosts")).Single()["Id"]);
        }

        [Fact]
        public void CampaignsHoldFieldsActivitiesAndTheirQualifications()
        {
            var campaignId = Create("campaigns", new { Description = "c" });
            var fieldId = Create("campaigns/" + campaignId + "/fields", new { Description = "f" });
            Assert.Equal("f", (string)Json(Send("GET", "campaigns/" + campaignId + "/fields/" + fieldId))["Description"]);

            // Callback is a nested object. Posting only EnqueueCallbacks=false must keep
            // TargetedCallbackNeverPaused true, so partial updates reach inside nested data too.
            var outboundId = Create("campaigns/" + campaignId + "/outboundactivities", new { Description = "o", Callback = new { EnqueueCallbacks = true, TargetedCallbackNeverPaused = true } });
            Assert.Equal(HttpStatusCode.OK, Send("POST", "campaigns/" + campaignId + "/outboundactivities/" + outboundId, new { Callback = new { EnqueueCallbacks = false } }).StatusCode);
            var callback = Json(Send("GET", "campaigns/" + campaignId + "/outboundactivities/" + outboundId))["Callback"];
            Assert.False((bool)callback["EnqueueCallbacks"]);
            Assert.True((bool)callback["TargetedCallbackNeverPaused"]);

            var inboundId = Create("campaigns/" + campaignId + "/inboundactivities", new { Description = "i" });
            // The campaign's activities list merges inbound and outbound activities, and
            // activities/{id} finds an activity without naming its campaign.
            Assert.Equal(new[] { inboundId, outboundId }.OrderBy(s => s), Json(Send("GET", "campaigns/" + campaignId + "/activities")).Select(a => (string)a["Id"]).OrderBy(s => s));
            Assert.Equal(inboundId, (string)Json(Send("GET", "activities/" + inboundId))["Id"]);

            var qualificationId = Create("qualifications", new { Description = "sale" });
            var activityQualifications = "campaigns/" + campaignId + "/inboundactivities/" + inboundId + "/qualifications";
            // Any 2xx status is accepted for adding a qualification to the activity.
            Assert.True(Send("POST", activityQualifications + "/" + qualificationId).IsSuccessStatusCode);
            Assert.Equal(qualificationId, (string)Json(Send("GET", activityQualifications)).Single()["Id"]);
            Assert.Equal(HttpStatusCode.NoContent, Send("DELETE", activityQualifications + "/" + qualificationId).StatusCode);

            // A campaign that still holds fields and activities is refused with 400. With
            // cascade=true it is deleted, and so are its activities.
            Assert.Equal(HttpStatusCode.BadRequest, Send("DELETE", "campaigns/" + campaignId).StatusCode);
            Assert.Equal(HttpStatusCode.NoContent, Send("DELETE", "campaigns/" + campaignId + "?cascade=true").StatusCode);
            Assert.Empty(Json(Send("GET", "activities")));
        }

        [Fact]
        public void PromptChildrenAreAnsweredUnderTheirParent()
        {
            var parentId = Create("prompts", new { Description = "menu" });
            // The child prompt is created under the parent with the chosen id c1.
            var created = Send("PUT", "prompts/" + parentId + "/children/c1", new { Description = "option" });
            Assert.Equal(HttpStatusCode.Created, created.StatusCode);
            Assert.Equal("c1", (string)Json(Send("GET", "prompts/" + parentId + "/children")).Single()["Id"]);

            // Updating the child through the top-level prompts/c1 path still applies the change,
            // but the answer is a redirect to the child's path under its parent.
            var updated = Send("POST", "prompts/c1", new { Description = "option 1" });
            Assert.Equal(HttpStatusCode.Redirect, updated.StatusCode);
            Assert.EndsWith("/admin/prompts/" + parentId + "/children/c1", updated.Headers.Location.AbsolutePath);
            Assert.Equal("option 1", (string)Json(Send("GET", "prompts/" + parentId + "/children/c1"))["Description"]);
        }

        [Fact]
        public void PlanningsAndAddressBooksHoldTheirEntries()
        {
            var planningId = Create("plannings", new { Description = "office hours" });
            // Time spans, special days and address book entries are created by PUT with ids the
            // caller chooses.
            Assert.Equal(HttpStatusCode.Created, Send("PUT", "plannings/" + planningId + "/timespans/morning", new { Description = "8-12" }).StatusCode);
            Assert.Equal(HttpStatusCode.Created, Send("PUT", "plannings/" + planningId + "/specialdays/xmas", new { Description = "closed" }).StatusCode);
            Assert.Equal("morning", (string)Json(Send("GET", "plannings/" + planningId + "/timespans")).Single()["Id"]);
            Assert.Equal("closed", (string)Json(Send("GET", "plannings/" + planningId + "/specialdays/xmas"))["Description"]);

            var bookId = Create("addressbooks", new { Description = "customers" });
            Assert.Equal(HttpStatusCode.Created, Send("PUT", "addressbooks/" + bookId + "/entries/e1", new { Description = "ACME" }).StatusCode);
            Assert.Equal("e1", (string)Json(Send("GET", "addressbooks/" + bookId + "/entries")).Single()["Id"]);
            Assert.Equal(HttpStatusCode.NoContent, Send("DELETE", "addressbooks/" + bookId + "/entries/e1").StatusCode);
        }

        [Fact]
        public void PauseGroupsAreReadFromTheAdminData()
        {
            // Unload, rewrite the file, then Start again: the restarted application must list
            // pause groups and their pauses from the file as written.
            application.Unload();
            File.WriteAllText(file, "{\"PauseGroup\":{\"g1\":{\"Id\":\"g1\",\"Description\":\"breaks\"}},\"Pause\":{\"p1\":{\"Id\":\"p1\",\"Group\":{\"Id\":\"g1\"}}}}");
            application.Start();
            // A new client is used on the same handler, copying the base address and the token.
            using (var reloaded = new HttpClient(application.Handler, false) { BaseAddress = client.BaseAddress })
            {
                reloaded.DefaultRequestHeaders.Authorization = client.DefaultRequestHeaders.Authorization;
                Assert.Equal("g1", (string)JToken.Parse(reloaded.GetStringAsync("pausegroups").Result).Single()["Id"]);
                Assert.Equal("p1", (string)JToken.Parse(reloaded.GetStringAsync("pausegroups/g1/pauses").Result).Single()["Id"]);
            }
        }

        [Fact]
        public void TransactionWritesShowOnCommitAndGoOnRollback()
        {
            // A transaction is created with no body. Writes that carry its id as transactionId
            // answer 202 and stay out of the lists.
            var transactionId = Create("transactions", null);
            var staged = Send("POST", "users?transactionId=" + transactionId, new { Description = "Jane" });
            Assert.Equal(HttpStatusCode.Accepted, staged.StatusCode);
            Assert.Empty(Json(Send("GET", "users")));
            Assert.Equal(transactionId, (string)Json(Send("GET", "transactions")).Single()["Id"]);
            // CreatedBy is the user read from the token, jane.
            Assert.Equal("jane", (string)Json(Send("GET", "transactions/" + transactionId))["CreatedBy"]["Id"]);
            // PUT on the transaction commits it with 204, after which the staged user is listed.
            Assert.Equal(HttpStatusCode.NoContent, Send("PUT", "transactions/" + transactionId).StatusCode);
            var userId = (string)Json(Send("GET", "users")).Single()["Id"];

            var second = Create("transactions", null);
            Assert.Equal(HttpStatusCode.Accepted, Send("POST", "users/" + userId + "?transactionId=" + second, new { Description = "Joe" }).StatusCode);
            // DELETE on the transaction rolls it back, so the user keeps "Jane".
            Assert.Equal(HttpStatusCode.NoContent, Send("DELETE", "transactions/" + second).StatusCode);
            Assert.Equal("Jane", (string)Json(Send("GET", "users/" + userId))["Description"]);
            // Once rolled back, the transaction is unknown: committing it gives 404, and writing
            // under its id gives 400.
            Assert.Equal(HttpStatusCode.NotFound, Send("PUT", "transactions/" + second).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, Send("POST", "skills?transactionId=" + second, new { }).StatusCode);
        }

        [Fact]
        public void InvalidBodiesGet400WithModelErrors()
        {
            var language = Send("POST", "languages", new { Description = "no code" });
            Assert.Equal(HttpStatusCode.BadRequest, language.StatusCode);
            // A language without a LanguageCode is refused with 400, and the errors are keyed
            // under Language in ModelState.
            Assert.NotNull(Json(language)["ModelState"]["Language"]);

            var prompt = Send("POST", "prompts", new { GroupKey = "no description" });
            Assert.Equal(HttpStatusCode.BadRequest, prompt.StatusCode);
            // A prompt without a Description is refused with 400 and a non-empty ModelState.
            Assert.NotEmpty(Json(prompt)["ModelState"]);

            // POST to an unknown campaign's activities gives 400, whereas PUT with an id under an
            // unknown campaign gives 404 below.
            Assert.Equal(HttpStatusCode.BadRequest, Send("POST", "campaigns/none/inboundactivities", new { Description = "i" }).StatusCode);
        }

        [Fact]
        public void UnknownIdsGet404()
        {
            // Unknown ids answer 404 whether they are read, updated, listed under, linked to, or
            // used as a parent.
            Assert.Equal(HttpStatusCode.NotFound, Send("GET", "agents/none").StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, Send("POST", "agents/none", new { Description = "x" }).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, Send("GET", "agents/none/skills").StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, Send("POST", "agents/none/skills/none", new { }).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, Send("GET", "transactions/none").StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, Send("PUT", "campaigns/none/outboundactivities/o1", new { Description = "o" }).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, Send("PUT", "campaigns/none/inboundactivities/i1", new { Description = "i" }).StatusCode);
        }

        [Fact]
        public void TheTokenNamesTheUserOfTheDomain()
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "http://127.0.0.1/admin/agents");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", "token-of-jane");
            // Authenticates a raw request without sending it. The user is jane of domain acme, and
            // the full name joins the two with a backslash, as in "acme\jane".
            var user = application.Authenticate(request);
            Assert.Equal("jane", user.Identity.Name);
            Assert.Equal("acme", user.GetDomain());
            Assert.Equal("acme\\jane", user.GetFullName());
        }

        [Fact]
        public void WithoutATokenTheAnswerIs401()
        {
            // Only this instance's client loses the header. Without a token the answer is 401 with
            // a single Bearer challenge.
            client.DefaultRequestHeaders.Authorization = null;
            var response = Send("GET", "agents");
            Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
            Assert.Equal("Bearer", response.Headers.WwwAuthenticate.Single().Scheme);

            // ReadIdentity returns null for "forged", so this request is also answered 401.
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "forged");
            Assert.Equal(HttpStatusCode.Unauthorized, Send("GET", "agents").StatusCode);
        }
    }
}
