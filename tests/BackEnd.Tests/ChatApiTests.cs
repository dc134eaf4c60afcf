/*
 * Drives the channels/chat REST API of a SignOnServer that hosts both the chat web application and
 * the API application, while a DispatcherClient stands in for the ACD. The constructor builds a
 * fresh server, dispatcher client and HttpClient for each test, and Dispose tears them down, so
 * tests share no conversations. Send makes each request as alice with a bearer token, asserts the
 * status and parses any JSON reply. Begin and AddAgent build the usual visitor-plus-agent
 * conversation and hand back the signatures that later signed POSTs must carry. The tests then
 * check waiting and activity flags, party lists, action history by marker, per-party reading, and
 * refusals for wrong signatures, wrong types and unknown ids.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;
using ZalriRex.Dispatcher;

namespace BackEnd.Tests
{
	/// <summary>The chat API (channels/chat) through the server, over the chat application that serves the web visitors.</summary>
	public class ChatApiTests : IDisposable
	{
		private readonly SignOnServer server;
		private readonly DispatcherClient acd;
		private readonly HttpClient client;

		public ChatApiTests()
		{
			// Two applications are registered. "chat" is the web chat, rooted at the test folder,
			// with its join and wait message templates. "channels" is the API that the client
			// below talks to.
			server = new SignOnServer((settings, folder) =>
			{
				// The arguments after the type name are key/value settings. The "{0} joins {1}"
				// template shows up later as "Alice joins Otto" when the agent joins a web
				// visitor's conversation.
				settings.Applications.Add(SignOnServer.Entry("chat", "Belnolia.Applications.ChatApp, Belnolia.Applications",
					"webroot", folder, "EnteringInformation", "{0} joins {1}", "waiting", "Please wait, {1}"));
				settings.Applications.Add(SignOnServer.Entry("channels", "Belnolia.Api.ApiApplication, Belnolia.Api"));
			});
			// Plays the ACD: takes the contact notices, so that a new conversation waits for an agent.
			acd = new DispatcherClient(server.Server.Dispatcher, DispatcherItemTypes.Session, DispatcherEventTypes.All, DispatcherDataModes.Token);
			acd.RegisterTriggerTarget(DispatcherItemTypes.Session, "ContactIsUpdated", (type, id, trigger, args) => { });
			// The trailing slash matters: relative paths such as "conversations" resolve beneath
			// channels/chat/. Without it, the last segment of the base address would be replaced.
			client = new HttpClient { BaseAddress = new Uri(server.Server.BaseAddress, "channels/chat/") };
			// Every request carries alice's token unless a test clears this header, as
			// WithoutAToken_TheApiAsksForOne does.
			client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", server.Token("alice", SignOnServer.Password));
		}

		public void Dispose()
		{
			// The client is disposed before the server it points at.
			client.Dispose();
			server.Dispose();
		}

		/// <summary>
		/// Sends synchronously by blocking on Result and asserts the expected status (OK by
		/// default) before reading the body. An empty body yields null instead of a parse error, so
		/// calls with no reply content can still be made. A JToken is returned so callers can index
		/// objects or enumerate arrays.
		/// </summary>
		private JToken Send(string method, string path, object body = null, HttpStatusCode expected = HttpStatusCode.OK)
		{
			var request = new HttpRequestMessage(new HttpMethod(method), path);
			if (body != null)
				request.Content = new StringContent(JObject.FromObject(body).ToString(), Encoding.UTF8, "application/json");
			using (var response = client.SendAsync(request).Result)
			{
				Assert.Equal(expected, response.StatusCode);
				string text = response.Content == null ? "" : response.Content.ReadAsStringAsync().Result;
				return text.Length == 0 ? null : JToken.Parse(text);
			}
		}

		/// <summary>A visitor begins through the API; returns the conversation id and the visitor's signature.</summary>
		private string Begin(out string signature, string party = "v1")
		{
			var conversation = Send("POST", "conversations", new { PartyId = party, DisplayName = "Vera" });
			// Right after the POST the visitor is the only party, so Parties[0] holds the
			// visitor's signature. Later GETs return it as null.
			signature = (string)conversation["Parties"][0]["Signature"];
			return (string)conversation["Id"];
		}

		/// <summary>
		/// Adds agent party a1 (Alice, agent A1) and returns the agent's signature. Only this POST
		/// reply reveals it, as the GET checks show.
		/// </summary>
		private string AddAgent(string conversation)
		{
			return (string)Send("POST", "conversations/" + conversation + "/parties", new { PartyId = "a1", DisplayName = "Alice", AgentId = "A1" })["Signature"];
		}

		[Fact]
		public void PostConversation_BeginsAContactQueuedToTheChatActivity()
		{
			var conversation = Send("POST", "conversations", new { PartyId = "v1", DisplayName = "Vera" });
			string id = (string)conversation["Id"];

			// The test expects the session item's Attribute3 to be ACT1, the activity the contact
			// was queued to.
			Assert.Equal("ACT1", acd.GetItemData(DispatcherItemTypes.Session, id, "Attribute3"));
			Assert.True((bool)conversation["IsWaiting"]);
			Assert.Equal("v1", (string)conversation["Parties"].Single()["Id"]);
			Assert.NotNull((string)conversation["Parties"][0]["Signature"]);
		}

		[Fact]
		public void GetConversations_ListsTheActiveOnesOfTheWebPagesAndTheApi()
		{
			string signature, id = Begin(out signature);
			// The web page route begins a second conversation. With redirect=false its body is the
			// new id.
			string visitor = server.Send("GET", "chat/?cmd=begin&redirect=false&name=Otto").Body;

			var ids = Send("GET", "conversations").Select(c => (string)c["Id"]).ToList();
			Assert.Contains(id, ids);
			Assert.Contains(visitor, ids);

			// A signed party update with Leave ends the visitor's part. The conversation then
			// drops out of the active list.
			Send("POST", "conversations/" + id + "/parties/v1", new { Item = new { Leave = true }, Signature = signature });
			Assert.DoesNotContain(id, Send("GET", "conversations").Select(c => (string)c["Id"]));
		}

		[Fact]
		public void GetConversation_GivesItsStateAndParties()
		{
			string signature, id = Begin(out signature);
			AddAgent(id);

			var conversation = Send("GET", "conversations/" + id);
			// Once an agent party joins, the conversation stops waiting and counts as active.
			Assert.False((bool)conversation["IsWaiting"]);
			Assert.True((bool)conversation["IsActive"]);
			Assert.Equal(new[] { "v1", "a1" }, conversation["Parties"].Select(p => (string)p["Id"]));
			Assert.Null((string)conversation["Parties"][0]["Signature"]);
		}

		[Fact]
		public void ConversationActions_SayAndGiveTheHistoryFromTheMarker()
		{
			string signature, id = Begin(out signature);

			var action = Send("POST", "conversations/" + id + "/actions", new { Item = new { PartyId = "v1", Content = "Hello" }, Signature = signature });
			// Index is 1 because the Wait action created at the start holds index 0.
			Assert.Equal(1, (int)action["Index"]);
			Assert.Equal("v1", (string)action["From"]);

			Assert.Equal(new[] { "Wait", "Say" }, Send("GET", "conversations/" + id + "/actions").Select(a => (string)a["Type"]));
			// fromMarker=1 skips the Wait at index 0, so only the Say remains.
			Assert.Equal("Hello", (string)Send("GET", "conversations/" + id + "/actions?fromMarker=1").Single()["Content"]);
		}

		[Fact]
		public void AnAgentJoinsAWebVisitorsConversationAndSpeaks_TheVisitorReadsIt()
		{
			string id = server.Send("GET", "chat/?cmd=begin&redirect=false&name=Otto").Body;
			// This first poll takes the wait event, so the later poll returns only what the agent
			// caused.
			server.Send("GET", "chat/?cmd=say&id=" + id);

			string signature = AddAgent(id);
			Send("POST", "conversations/" + id + "/parties/a1/actions", new { Item = new { Content = "Hi Otto" }, Signature = signature });

			// Each line holds the event name and index, a number, the sender and the
			// percent-escaped text. The activate line at index 1 carries the filled join template,
			// "Alice%20joins%20Otto".
			Assert.Equal(new[] { ".evt-activate1&2&Alice&&Alice%20joins%20Otto", ".evt-say2&0&Alice&&Hi%20Otto" },
				server.Send("GET", "chat/?cmd=say&id=" + id).Body.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
		}

		[Fact]
		public void Parties_AreListedAndGivenOneByOne()
		{
			string signature, id = Begin(out signature);
			AddAgent(id);

			Assert.Equal(new[] { "Vera", "Alice" }, Send("GET", "conversations/" + id + "/parties").Select(p => (string)p["DisplayName"]));
			var agent = Send("GET", "conversations/" + id + "/parties/a1");
			Assert.Equal("A1", (string)agent["AgentId"]);
			Assert.Null((string)agent["Signature"]);
			// Adding a party id that is already present is refused with 400.
			Send("POST", "conversations/" + id + "/parties", new { PartyId = "a1", DisplayName = "Alice" }, HttpStatusCode.BadRequest);
		}

		[Fact]
		public void PartyUpdate_LeavesTheConversation()
		{
			string signature, id = Begin(out signature);
			AddAgent(id);

			Assert.Equal("Vera", (string)Send("POST", "conversations/" + id + "/parties/v1", new { Item = new { Leave = true }, Signature = signature })["DisplayName"]);

			// After leaving, the visitor's party is gone, so a GET for it gives 404.
			Send("GET", "conversations/" + id + "/parties/v1", expected: HttpStatusCode.NotFound);
			Assert.Equal("a1", (string)Send("GET", "conversations/" + id + "/parties").Single()["Id"]);
		}

		[Fact]
		public void PartyActions_GiveWhatThePartyMayRead_WhispersToAgentsOnly()
		{
			string visitorSignature, id = Begin(out visitorSignature);
			string signature = AddAgent(id);
			// The visitor reads once first, so the reads below hold only what follows.
			Send("GET", "conversations/" + id + "/parties/v1/actions");

			var whisper = Send("POST", "conversations/" + id + "/parties/a1/actions", new { Item = new { Type = "Whisper", Content = "VIP" }, Signature = signature });
			Assert.Equal("Whisper", (string)whisper["Type"]);
			Send("POST", "conversations/" + id + "/parties/a1/actions", new { Item = new { Content = "Hi Vera" }, Signature = signature });

			// The visitor sees the Say but not the Whisper. A second read is empty because each
			// read moves that party's position on.
			Assert.Equal("Hi Vera", (string)Send("GET", "conversations/" + id + "/parties/v1/actions").Single()["Content"]);
			Assert.Empty(Send("GET", "conversations/" + id + "/parties/v1/actions"));
			// Reading as the agent from marker 2 returns both the Whisper and the Say.
			Assert.Equal(new[] { "Whisper", "Say" }, Send("GET", "conversations/" + id + "/parties/a1/actions?fromMarker=2").Select(a => (string)a["Type"]));
		}

		[Fact]
		public void SignedRequests_NeedTheActingPartysSignature_AndOnlySayOrWhisper()
		{
			string visitorSignature, id = Begin(out visitorSignature);
			string signature = AddAgent(id);

			// The visitor's signature cannot post as party a1.
			Send("POST", "conversations/" + id + "/actions", new { Item = new { PartyId = "a1", Content = "as Alice" }, Signature = visitorSignature }, HttpStatusCode.Forbidden);
			Send("POST", "conversations/" + id + "/parties/v1", new { Item = new { Leave = true }, Signature = "forged" }, HttpStatusCode.Forbidden);
			// A valid signature still may not post a Wait; only Say or Whisper are accepted.
			Send("POST", "conversations/" + id + "/parties/a1/actions", new { Item = new { Type = "Wait", Content = "x" }, Signature = signature }, HttpStatusCode.BadRequest);
			// None of the refused posts were recorded: the history holds just the initial Wait and
			// the agent's Activate.
			Assert.Equal(new[] { "Wait", "Activate" }, Send("GET", "conversations/" + id + "/actions").Select(a => (string)a["Type"]));
		}

		[Fact]
		public void UnknownConversationOrParty_IsNotFound()
		{
			Assert.Equal("Unknown conversation nope", (string)Send("GET", "conversations/nope", expected: HttpStatusCode.NotFound)["Message"]);
			Send("GET", "conversations/nope/actions", expected: HttpStatusCode.NotFound);
			// The unknown conversation is reported even though the body has no PartyId.
			Send("POST", "conversations/nope/parties", new { DisplayName = "Alice" }, HttpStatusCode.NotFound);

			string signature, id = Begin(out signature);
			Send("GET", "conversations/" + id + "/parties/nobody/actions", expected: HttpStatusCode.NotFound);
			Send("POST", "conversations/" + id + "/actions", new { Item = new { PartyId = "nobody", Content = "x" }, Signature = signature }, HttpStatusCode.NotFound);
		}

		[Fact]
		public void WithoutAToken_TheApiAsksForOne()
		{
			// Each test gets its own instance, so clearing the header affects only this test.
			client.DefaultRequestHeaders.Authorization = null;
			Send("GET", "conversations", expected: HttpStatusCode.Unauthorized);
		}
	}
}
