/*
 * Drives the chat application end to end through a sign-on server. Each test opens conversations
 * with HTTP commands on the chat path, polls them, and checks two things: the text lines a member
 * receives, and the contact notices that a dispatcher client records. The constructor registers
 * the chat application with a web root, which it then fills with a login page and a chat page. It
 * also subscribes to session triggers before any test sends a request, so every notice a test
 * causes lands in the shared updates list. Begin and Poll wrap the begin and say commands and
 * assert a 200 status before returning the body.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Xunit;
using ZalriRex.Dispatcher;
using HttpChat = Belnolia.DispatcherWellKnown.Service.WellKnown.HttpChat;

namespace BackEnd.Tests
{
	public class ChatTests : IDisposable
	{
		private readonly SignOnServer server;
		private readonly DispatcherClient acd;
		/// <summary>
		/// Collects each trigger's arguments, or the trigger name when the arguments are null; the
		/// handler adds under a lock on this list, and the tests read it afterwards with LINQ.
		/// </summary>
		private readonly List<object> updates = new List<object>();

		public ChatTests()
		{
			// Registers the chat application with key/value settings: the web root inside the
			// server's folder, the default, chat and login pages, and message templates with {0}
			// and {1} placeholders. For example, 'Please wait, {1}' with the visitor name becomes
			// the URL-escaped wait text checked in the first test, and '{0} joins {1}' becomes the
			// join text when an agent enters.
			server = new SignOnServer((settings, folder) => settings.Applications.Add(SignOnServer.Entry("chat", "Belnolia.Applications.ChatApp, Belnolia.Applications",
				"webroot", Path.Combine(folder, "web"), "defaultpage", "index.html", "chatpage", "chat.html", "loginpage", "login.html",
				"EnteringInformation", "{0} joins {1}", "waiting", "Please wait, {1}", "queuedpageleaveby", "{0} left")));
			// The web folder has to exist before the two pages are written into it; the
			// static-page test reads these files back.
			Directory.CreateDirectory(Path.Combine(server.Folder, "web"));
			File.WriteAllText(Path.Combine(server.Folder, "web", "login.html"), "<p>login</p>");
			File.WriteAllText(Path.Combine(server.Folder, "web", "chat.html"), "<p>chat</p>");

			// Plays the ACD: takes the chat service's contact notices.
			acd = new DispatcherClient(server.Server.Dispatcher, DispatcherItemTypes.Session, DispatcherEventTypes.All, DispatcherDataModes.Token);
			// Using args ?? trigger keeps an entry even for a trigger raised without arguments, so
			// the list still shows that it fired.
			DispatcherTriggerDelegate take = (type, id, trigger, args) => { lock (updates) updates.Add(args ?? trigger); };
			// The same handler is registered under the plain trigger name and under the chat
			// service's constant, so a notice raised under either name is recorded.
			acd.RegisterTriggerTarget(DispatcherItemTypes.Session, "ContactIsUpdated", take);
			acd.RegisterTriggerTarget(DispatcherItemTypes.Session, HttpChat.Events.ContactIsUpdated, take);
		}

		/// <summary>
		/// xUnit builds a new instance for each test, so each test gets and disposes its own
		/// server.
		/// </summary>
		public void Dispose() { server.Dispose(); }

		/// <summary>
		/// redirect=false makes the reply body the new conversation id, which Poll and the join and
		/// end commands pass back as id.
		/// </summary>
		private string Begin(string name = "Vera")
		{
			var reply = server.Send("GET", "chat/?cmd=begin&redirect=false&name=" + name);
			Assert.Equal(200, reply.Status);
			return reply.Body;
		}

		/// <summary>
		/// The optional more string is appended to the query to say a message or give an event
		/// index. A cookie container sends the poll as the member those cookies identify.
		/// </summary>
		private string[] Poll(string conversation, string more = "", CookieContainer cookies = null)
		{
			var reply = server.Send("GET", "chat/?cmd=say&id=" + conversation + more, cookies: cookies);
			Assert.Equal(200, reply.Status);
			// Splitting on both CR and LF with empty entries removed handles CRLF line ends. An
			// empty body gives an empty array, which the tests use to show that nothing is
			// pending.
			return reply.Body.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
		}

		[Fact]
		public void VisitorBegins_TheContactIsQueuedToTheChatActivity()
		{
			string conversation = Begin();

			Assert.Equal("ACT1", acd.GetItemData(DispatcherItemTypes.Session, conversation, "Attribute3"));
			Assert.Equal("Q1", acd.GetItemData(DispatcherItemTypes.Session, conversation, "HttpQueueId"));
			Assert.Equal(HttpChat.ServiceId, acd.GetItemData(DispatcherItemTypes.Session, conversation, "_ServiceId"));
			var offered = updates.OfType<ZalriRex.Data.ChatContactOffered>().Single();
			Assert.Equal("ACT1", offered.ActivityId);
			Assert.Equal("Vera", offered.Originator);
			// The wait event is numbered 0; its fields are joined with '&', and the text is
			// URL-escaped.
			Assert.Equal(".evt-wait0&3&&&Please%20wait%2C%20Vera", Poll(conversation).Single());
		}

		[Fact]
		public void AgentBeginsWithoutAName_TheContactIsOfferedUnderTheAgentsName()
		{
			// No name is given, so the offer's originator is the display name looked up for agent
			// A1, and the body is the contact id.
			var reply = server.Send("GET", "chat/?cmd=begin&redirect=false&agent=A1");
			Assert.Equal(200, reply.Status);
			var offered = updates.OfType<ZalriRex.Data.ChatContactOffered>().Single();
			Assert.Equal(reply.Body, offered.ContactId);
			Assert.Equal("Alice Smith", offered.Originator);
		}

		[Fact]
		public void VisitorSaysAndPolls_FromTheEventIndex()
		{
			string conversation = Begin();
			// A GET with type and text says one message, and the POST body in the form
			// 'say:type:text' says another.
			Poll(conversation, "&type=0&text=Hello");
			server.Send("POST", "chat/?cmd=say&id=" + conversation, "say:0:Anyone there?");

			// index=1 asks for events from index 1 on, so the wait event at 0 is skipped and both
			// messages come back, numbered 1 and 2.
			Assert.Equal(new[] { ".evt-say1&0&Vera&&Hello", ".evt-say2&0&Vera&&Anyone%20there%3F" }, Poll(conversation, "&index=1"));
		}

		[Fact]
		public void PollWithoutAnEventIndex_GivesWhatTheMemberHasNotSeen()
		{
			string conversation = Begin();
			// Without an index, a poll returns only what this member has not yet seen: first the
			// wait line, then nothing. A poll that says something returns its own new message, and
			// the next poll is empty again.
			Assert.Single(Poll(conversation));

			Assert.Empty(Poll(conversation));
			Assert.Equal(".evt-say1&0&Vera&&Hello", Poll(conversation, "&type=0&text=Hello").Single());
			Assert.Empty(Poll(conversation));
		}

		[Fact]
		public void AgentJoinsSaysAndLeaves()
		{
			string conversation = Begin();
			Poll(conversation);
			// A separate cookie container makes the agent a different member from the visitor,
			// whose requests carry no cookies.
			var agent = new CookieContainer();

			Assert.Equal(conversation, server.Send("GET", "chat/?cmd=join&redirect=false&id=" + conversation + "&agent=A1", cookies: agent).Body);
			Poll(conversation, "&type=0&text=Morning", agent);
			server.Send("GET", "chat/?cmd=end&id=" + conversation, cookies: agent);

			// The visitor already read event 0, so this poll returns the join, the agent's message
			// and the leave text as events 1 to 3.
			Assert.Equal(new[] { ".evt-activate1&2&Alice%20Smith&&Alice%20Smith%20joins%20Vera", ".evt-say2&0&Alice%20Smith&&Morning", ".evt-say3&0&Alice%20Smith&&Alice%20Smith%20left" }, Poll(conversation));
			Assert.Empty(Poll(conversation, "", agent));
		}

		[Fact]
		public void VisitorEnds_TheContactIsAbandoned()
		{
			string conversation = Begin();

			// Ending as the visitor before any agent joins raises a disconnect notice with the
			// Abandon reason, and leaves nothing to poll.
			Assert.Equal(200, server.Send("GET", "chat/?cmd=end&id=" + conversation).Status);

			var disconnected = updates.OfType<ZalriRex.Data.ContactDisconnected>().Single();
			Assert.Equal(conversation, disconnected.ContactId);
			Assert.Equal(ZalriRex.Data.MappedReason.Abandon, disconnected.MappedReason);
			Assert.Empty(Poll(conversation));
		}

		[Fact]
		public void UnknownConversation_IsRefused()
		{
			Assert.Equal(400, server.Send("GET", "chat/?cmd=say&id=nope").Status);
			Assert.Equal(400, server.Send("GET", "chat/?cmd=end").Status);
			// Joining an existing conversation without an agent answers 404, and the body must not
			// carry the exception's name.
			var failed = server.Send("GET", "chat/?cmd=join&redirect=false&id=" + Begin());
			Assert.Equal(404, failed.Status);
			Assert.DoesNotContain("KeyNotFoundException", failed.Body);
		}

		[Fact]
		public void StaticPages_AreServedFromTheWebRoot()
		{
			// Before the login POST the default path serves the login page; after it, the same
			// path serves the chat page.
			Assert.Equal("<p>login</p>", server.Send("GET", "chat/").Body);
			Assert.Equal("<p>chat</p>", server.Send("GET", "chat/chat.html").Body);
			Assert.Equal(404, server.Send("GET", "chat/missing.html").Status);

			server.Send("POST", "chat/login.html", "name=Vera");
			Assert.Equal("<p>chat</p>", server.Send("GET", "chat/").Body);
		}

		[Fact]
		public void AgentFunctions_AcceptSayAndEndWork()
		{
			string conversation = Begin();
			Poll(conversation);
			string token = server.Token("alice", SignOnServer.Password);

			// Each agent function answers with the conversation id when it succeeds.
			Assert.Equal(conversation, server.Send("GET", "agentex/?function=Chat.AcceptConversation&id=" + conversation, token: token).Body);
			Assert.Equal(conversation, server.Send("GET", "agentex/?function=Chat.SayToCustomer&id=" + conversation + "&text=Hi%20Vera", token: token).Body);
			Assert.Equal(conversation, server.Send("GET", "agentex/?function=Chat.EndWork&id=" + conversation, token: token).Body);

			// The message is credited to the account name. After EndWork, another say on the same
			// conversation answers 404.
			Assert.Equal(".evt-say1&0&alice&&Hi%20Vera", Poll(conversation).Single());
			Assert.Equal(404, server.Send("GET", "agentex/?function=Chat.SayToCustomer&id=" + conversation + "&text=again", token: token).Status);
		}
	}
}
