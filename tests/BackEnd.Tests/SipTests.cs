/*
 * Runs the SIP server core in-process and plays every SIP peer from the test. The constructor
 * writes admin data to a temporary folder, loads a hosted application server from it, then starts
 * a SipProcessor with a UDP and a TCP channel and a UACore on top. SipPeer is a loopback UDP
 * socket that builds requests and replies as raw text and buffers what arrives until a matching
 * message is asked for. TestControllerMaster hands the core one static TestController, which turns
 * each callback into an "Event role" string on a blocking queue; WaitFor drains that queue until
 * every expected string has been seen. Tests set the controller's hooks (OnOffered,
 * OnTransferRequested, Accept, Resource) before sending the first message, because the callbacks
 * fire as soon as the server handles it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Configuration;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.ApplicationServer.Server;
using ZalriRex.Dispatcher;
using ZalriRex.SipServer;

namespace BackEnd.Tests
{
	/// <summary>The SIP server (007): a UACore on a loopback UDP channel, SIP peers played by the test over UDP.</summary>
	public class SipTests : IDisposable
	{
		/// <summary>
		/// SDP offer or answer template whose {0} is the audio port. The tests give each role its
		/// own port: 4000 for the customer, 5000 for the agent, 6000 for the dialled peer and 7000
		/// for the transfer target. An "m=audio N" assertion therefore shows whose media the server
		/// forwarded. Hold tests replace "sendrecv" with "sendonly" or "recvonly".
		/// </summary>
		private const string Sdp = "v=0\r\no=- 1 1 IN IP4 127.0.0.1\r\ns=-\r\nc=IN IP4 127.0.0.1\r\nt=0 0\r\nm=audio {0} RTP/AVP 0\r\na=sendrecv\r\n";
		/// <summary>
		/// The same instance is passed to the transport and the core; several tests change T1, T2,
		/// RegistrationAddress or ValidDialogCheck on it after Start.
		/// </summary>
		private readonly SipServerSettings settings;
		private readonly SipProcessor transport;
		private readonly UACore core;
		/// <summary>
		/// Default peer, acting as customer, gateway or dialled party. It is created as a field so
		/// its port is known when the constructor writes that port into admin.json.
		/// </summary>
		private readonly SipPeer peer = new SipPeer();
		/// <summary>
		/// Listens on an ephemeral loopback port. Its port goes into the gateway's RecordingUri, so
		/// the recording test can accept the recording manager's connection here.
		/// </summary>
		private readonly TcpListener pbx = new TcpListener(IPAddress.Loopback, 0);
		/// <summary>
		/// Unique per fixture instance, so parallel or repeated runs never share admin.json or
		/// phones.json; Dispose deletes it recursively.
		/// </summary>
		private readonly string folder = Path.Combine(Path.GetTempPath(), "siptests-" + Guid.NewGuid().ToString("N"));
		private readonly HostedServer server;

		/// <summary>
		/// Order matters. The PBX listener is started first so its port can be read, and the data
		/// file is written before server.Load reads it through the dataFile setting. The controller
		/// is set before UACore is built from the settings, and the peer's target endpoint is taken
		/// only after the transport has started.
		/// </summary>
		public SipTests()
		{
			// The application server around it: the PBX add-on (recording managers), the admin data
			// (a gateway resource at the test peer's address, recorded through the test's PBX) and the dispatcher.
			pbx.Start();
			// Gateway gw1 points at this peer's port, and its RecordingUri carries the PBX
			// listener's port and the admin/secret credentials that the recording test expects in
			// the Login action. Phone P1 (short code 7001, location L1, Register true) is what the
			// association test looks up and expects "L1" from.
			Directory.CreateDirectory(folder);
			File.WriteAllText(Path.Combine(folder, "admin.json"), "{\"Resource\":{\"gw1\":{\"Id\":\"gw1\",\"Role\":\"Gateway\",\"Address\":\"sip:gw@127.0.0.1:" + peer.Port
				+ "\",\"RecordingUri\":\"RE.1;127.0.0.1;" + ((IPEndPoint)pbx.LocalEndpoint).Port + ";admin;secret\"}},"
				+ "\"Phone\":{\"P1\":{\"Id\":\"P1\",\"ShortCode\":\"7001\",\"Address\":\"sip:7001@127.0.0.1\",\"ComputedLocationId\":\"L1\",\"Register\":true}}}");
			var serverSettings = new ServerSettings();
			// The add-on is named by assembly-qualified type name, so the server loads it at Load
			// time.
			serverSettings.AddOns.Add(new ServerSettings.Entry { TypeName = "ZalriRex.Asterisk.AsteriskAddon, ZalriRex.Asterisk" });
			var admin = new ServerSettings.Entry { Id = "AdminAccess", TypeName = "ZalriRex.Admin.AdminAccess, ZalriRex.ApplicationServer" };
			admin.Settings.Add(new KeyValuePair<string, string>("dataFile", Path.Combine(folder, "admin.json")));
			serverSettings.DomainObjects.Add(admin);
			server = new HostedServer(serverSettings, new NullMonitoring());
			server.Load();

			// Static, because the core creates TestControllerMaster by its type name and cannot be
			// handed an instance.
			TestControllerMaster.Controller = new TestController();
			// Channel 0 is UDP and channel 1 is TCP; tests index them that way. No port is set
			// here, and tests read PublicPort only after Start. The credential gives user server,
			// realm pbx and password secret, the HA1 input "server:pbx:secret" used in both digest
			// tests. RecordingFolderName supplies the "rec/" prefix of the recorded file name.
			settings = new SipServerSettings
			{
				Domain = server.Domain,
				ControllerType = typeof(TestControllerMaster).AssemblyQualifiedName,
				Channels = new[] { new ChannelSettings { Id = "udp", Udp = true, PublicAddress = "127.0.0.1" }, new ChannelSettings { Id = "tcp", Udp = false, PublicAddress = "127.0.0.1" } },
				AuthenticationSettings = new[] { new SipAuthenticationSettings { Key = "server@pbx", User = "server", Password = "secret" } },
				RecordingFolderName = "rec",
			};
			// The transport is created first, the core is built on it, and only then does Start
			// hand the transport the core that handles its messages.
			transport = new SipProcessor(settings);
			core = new UACore(transport, settings);
			transport.Start(core);
			// Read after Start, because it is the UDP channel's public port the peer must send to.
			peer.Server = new IPEndPoint(IPAddress.Loopback, settings.Channels[0].PublicPort);
		}

		/// <summary>
		/// Stops the SIP side before the sockets and servers it talks to, then removes the
		/// temporary data files.
		/// </summary>
		public void Dispose()
		{
			core.Stop(2000);
			transport.Stop();
			peer.Dispose();
			pbx.Stop();
			server.Stop();
			Directory.Delete(folder, true);
		}

		private static TestController Controller { get { return TestControllerMaster.Controller; } }

		[Fact]
		public void OptionsIsAnsweredWithTheMethodsAndEventPackages()
		{
			// Request arguments are method, request URI, Call-ID, From tag, To tag (none here) and
			// CSeq.
			peer.Send(peer.Request("OPTIONS", "sip:server@127.0.0.1", "opt1", "a1", null, 1));
			// ReceiveFinal skips provisional 1xx replies and matches on the CSeq method, so an
			// earlier 100 Trying cannot be taken for the answer.
			string reply = peer.ReceiveFinal("OPTIONS");
			Assert.StartsWith("SIP/2.0 200", reply);
			Assert.Contains("Allow: INVITE,ACK,CANCEL,OPTIONS,BYE,INFO,SUBSCRIBE,NOTIFY,MESSAGE", reply);
			Assert.Contains("Allow-Events: message-summary,refer,presence", reply);
			Assert.Contains("Accept: application/sdp", reply);
		}

		[Fact]
		public void RequestsOutsideAnyDialogOrWithAMissingHeaderAreRefused()
		{
			// A BYE carrying a To tag ("b1") for a Call-ID the server never saw matches no dialog,
			// which yields 481.
			peer.Send(peer.Request("BYE", "sip:server@127.0.0.1", "nodlg", "a1", "b1", 1));
			Assert.StartsWith("SIP/2.0 481", peer.ReceiveFinal("BYE"));

			// The REFER has a Contact but no Refer-To header, which yields 400.
			peer.Send(peer.Request("REFER", "sip:server@127.0.0.1", "refer1", "a1", null, 1, "Contact: <sip:a@127.0.0.1>\r\n"));
			Assert.StartsWith("SIP/2.0 400", peer.ReceiveFinal("REFER"));

			// An Expires of 10 is below the server's minimum. The 423 names that minimum, 60, in
			// Min-Expires.
			peer.Send(peer.Request("SUBSCRIBE", "sip:server@127.0.0.1", "sub1", "a1", null, 1, "Event: presence\r\nExpires: 10\r\n"));
			string tooShort = peer.ReceiveFinal("SUBSCRIBE");
			Assert.StartsWith("SIP/2.0 423", tooShort);
			Assert.Contains("Min-Expires: 60", tooShort);

			// "dialog" is not among the event packages that OPTIONS advertises (message-summary,
			// refer, presence), so the subscription is refused with 489.
			peer.Send(peer.Request("SUBSCRIBE", "sip:server@127.0.0.1", "sub2", "a1", null, 1, "Event: dialog\r\nExpires: 600\r\n"));
			Assert.StartsWith("SIP/2.0 489", peer.ReceiveFinal("SUBSCRIBE"));
		}

		[Fact]
		public void RegisterBindsTheAddressOfRecordToTheContact()
		{
			string contact = "sip:agent7@127.0.0.1:" + peer.Port;
			// The request URI is the registrar, while the toUri argument puts the address of
			// record in To; a REGISTER binds the To address to the Contact.
			peer.Send(peer.Request("REGISTER", "sip:127.0.0.1", "reg1", "r1", null, 1, "Contact: <" + contact + ">\r\nExpires: 300\r\n", null, "sip:agent7@127.0.0.1"));
			string reply = peer.ReceiveFinal("REGISTER");
			Assert.StartsWith("SIP/2.0 200", reply);
			Assert.Contains("<" + contact + ">;expires=", reply);
			// The binding must be readable both ways, from the address of record to the contact
			// and from the contact back to the address of record.
			Assert.Equal(contact, core.UriByRegistrationId("sip:agent7@127.0.0.1"));
			Assert.Equal("sip:agent7@127.0.0.1", core.RegistrationIdByUri(contact));
		}

		[Fact]
		public void TheServerOfASettingsFileConnectsACallBetweenTwoRegisteredPhonesAndEndsBothLegs()
		{
			// The SIP server as the application server builds it from its settings, with the project's controller.
			int sipPort = ApplicationServerTests.FreePort();
			// Two phones without a Register flag, short codes 7001 and 7002; the settings file
			// points the server at this data file.
			File.WriteAllText(Path.Combine(folder, "phones.json"), "{\"Phone\":{\"P1\":{\"Id\":\"P1\",\"ShortCode\":\"7001\",\"Address\":\"sip:7001@127.0.0.1\"},\"P2\":{\"Id\":\"P2\",\"ShortCode\":\"7002\",\"Address\":\"sip:7002@127.0.0.1\"}}}");
			int port;
			// The SIP application is configured on a free port and uses the project's phone
			// controller instead of TestController, so this test relies only on SIP messages and
			// not on controller events.
			string path = ApplicationServerTests.WriteSettings("<application id=\"sip\" type=\"ZalriRex.SipServer.SipServerApplication, ZalriRex.SipServer\"><setting name=\"Port\" value=\"" + sipPort + "\"/>"
				+ "<setting name=\"ControllerType\" value=\"ZalriRex.SipServer.PhoneControllerMaster, ZalriRex.SipServer\"/></application>", out port, Path.Combine(folder, "phones.json"));
			var host = new HostedServer(ServerSettings.Load(path), new NullMonitoring());
			var sip = new IPEndPoint(IPAddress.Loopback, sipPort);
			// Each phone has its own socket, so the server's messages to caller and callee arrive
			// separately.
			using (SipPeer caller = new SipPeer { Server = sip })
			using (SipPeer callee = new SipPeer { Server = sip })
			{
				host.Load();
				host.Start();
				try
				{
					foreach (var phone in new[] { Tuple.Create(caller, "7001"), Tuple.Create(callee, "7002") })
					{
						phone.Item1.Send(phone.Item1.Request("REGISTER", "sip:127.0.0.1", "reg" + phone.Item2, "r1", null, 1, "Contact: <sip:" + phone.Item2 + "@127.0.0.1:" + phone.Item1.Port + ">\r\nExpires: 300\r\n", null, "sip:" + phone.Item2 + "@127.0.0.1"));
						Assert.StartsWith("SIP/2.0 200", phone.Item1.ReceiveFinal("REGISTER"));
					}

					// 9999 is neither a phone in the data file nor registered, so the call is
					// refused with 480 before any second leg exists.
					caller.Send(caller.Request("INVITE", "sip:9999@127.0.0.1", "nobody", "c0", null, 1, "Contact: <sip:7001@127.0.0.1:" + caller.Port + ">\r\n"));
					Assert.StartsWith("SIP/2.0 480", caller.ReceiveFinal("INVITE"));

					caller.Send(caller.Request("INVITE", "sip:7002@127.0.0.1", "call1", "c1", null, 1, "Contact: <sip:7001@127.0.0.1:" + caller.Port + ">\r\nContent-Type: application/sdp\r\n", string.Format(Sdp, 4000)));
					string invite = callee.ReceiveRequest("INVITE");
					// The INVITE goes to the registered contact (7002 at the callee's port), not
					// to the dialled URI, and it carries the caller's offer at port 4000.
					Assert.StartsWith("INVITE sip:7002@127.0.0.1:" + callee.Port + " ", invite);
					Assert.Contains("m=audio 4000", invite);
					// The callee's to-tag "b1" starts the second dialog; the 180 must then be
					// relayed to the caller on its own leg.
					callee.Send(callee.Reply(invite, 180, "Ringing", "b1", null, null));
					caller.ReceiveResponse("INVITE", 180);
					// Once the server ACKs the callee's answer, the caller receives a 200 carrying
					// the callee's media, port 5000.
					callee.Send(callee.Reply(invite, 200, "OK", "b1", "Contact: <sip:7002@127.0.0.1:" + callee.Port + ">\r\nContent-Type: application/sdp\r\n", string.Format(Sdp, 5000)));
					Assert.StartsWith("ACK ", callee.ReceiveRequest("ACK"));
					string answer = caller.ReceiveResponse("INVITE", 200);
					Assert.Contains("m=audio 5000", answer);
					// The ACK and the later BYE must carry the To tag from the caller's 200, or
					// the server would not match them to the dialog.
					caller.Send(caller.Request("ACK", "sip:7002@127.0.0.1", "call1", "c1", SipPeer.Tag(answer, "To"), 1));

					caller.Send(caller.Request("BYE", "sip:7002@127.0.0.1", "call1", "c1", SipPeer.Tag(answer, "To"), 2));
					// The server answers the caller's BYE itself and then hangs up the other leg.
					// The BYE must come on the callee's dialog, hence the Call-ID check against
					// the INVITE the callee received.
					Assert.StartsWith("SIP/2.0 200", caller.ReceiveFinal("BYE"));
					string bye = callee.ReceiveRequest("BYE");
					Assert.Equal(SipPeer.Header(invite, "Call-ID"), SipPeer.Header(bye, "Call-ID"));
					callee.Send(callee.Reply(bye, 200, "OK", null, null, null));
				}
				finally
				{
					// Stops the host even after a failed assertion, so its SIP port and the
					// settings file do not outlive the test.
					host.Stop();
					File.Delete(path);
				}
			}
		}

		[Fact]
		public void ACancelledIncomingCallGets487AndIsDisconnected()
		{
			// No OnOffered hook is set, so the offered call is left unanswered and stays in its
			// INVITE transaction, open to a CANCEL.
			peer.Send(peer.Request("INVITE", "sip:queue@127.0.0.1", "call2", "c2", null, 1, "Contact: <sip:customer@127.0.0.1:" + peer.Port + ">\r\nContent-Type: application/sdp\r\n", string.Format(Sdp, 4000)));
			Controller.WaitFor("Offered customer");
			// A CANCEL must repeat the INVITE's Via branch and CSeq number, so LastBranch from the
			// INVITE is passed through.
			peer.Send(peer.Request("CANCEL", "sip:queue@127.0.0.1", "call2", "c2", null, 1, null, null, null, peer.LastBranch));
			// Two finals are expected: 200 for the CANCEL itself and 487 for the cancelled INVITE.
			// ReceiveFinal separates them by CSeq method.
			Assert.StartsWith("SIP/2.0 200", peer.ReceiveFinal("CANCEL"));
			Assert.StartsWith("SIP/2.0 487", peer.ReceiveFinal("INVITE"));
			Controller.WaitFor("Disconnected customer");
		}

		[Fact]
		public void DtmfAndPropertiesSentInTheDialogReachTheController()
		{
			string toTag = AnsweredCall("call3");

			// In-dialog requests reuse the server's To tag and raise CSeq past the INVITE's 1. The
			// dtmf-relay body's Signal value is what the controller reports.
			peer.Send(peer.Request("INFO", "sip:queue@127.0.0.1", "call3", "c3", toTag, 2, "Content-Type: application/dtmf-relay\r\n", "Signal=5\r\nDuration=160\r\n"));
			Assert.StartsWith("SIP/2.0 200", peer.ReceiveFinal("INFO"));
			Controller.WaitFor("Dtmf 5");

			// The MESSAGE body is a list of key=value pairs joined by '&'. The controller raises
			// one Data event per key, so waiting for "Data lang=fr" ignores the x-cr-con one.
			peer.Send(peer.Request("MESSAGE", "sip:queue@127.0.0.1", "call3", "c3", toTag, 3, "Content-Type: text/plain\r\n", "x-cr-con=C42&lang=fr"));
			Assert.StartsWith("SIP/2.0 200", peer.ReceiveFinal("MESSAGE"));
			Controller.WaitFor("Data lang=fr");
		}

		[Fact]
		public void AReinviteFromTheDeviceWithSendonlyHoldsTheOtherParty()
		{
			using (SipPeer agent = new SipPeer { Server = peer.Server })
			{
				// The offered customer is bridged by calling the agent's phone, so two legs with
				// separate dialogs exist before the re-INVITE.
				Controller.OnOffered = (conversation, party) => ((SipConversation)conversation).MakeCall(party, new Destination("sip:agent@127.0.0.1:" + agent.Port, PartyRole.Agent, "agent1"));
				peer.Send(peer.Request("INVITE", "sip:queue@127.0.0.1", "call4", "c4", null, 1, "Contact: <sip:customer@127.0.0.1:" + peer.Port + ">\r\nContent-Type: application/sdp\r\n", string.Format(Sdp, 4000)));
				string invite = agent.ReceiveRequest("INVITE");
				agent.Send(agent.Reply(invite, 200, "OK", "ag4", "Contact: <sip:agent@127.0.0.1:" + agent.Port + ">\r\nContent-Type: application/sdp\r\n", string.Format(Sdp, 5000)));
				agent.ReceiveRequest("ACK");
				string toTag = SipPeer.Tag(peer.ReceiveResponse("INVITE", 200), "To");
				peer.Send(peer.Request("ACK", "sip:queue@127.0.0.1", "call4", "c4", toTag, 1));
				Controller.WaitFor("Connected customer", "Connected agent");

				// The agent's phone puts the call on hold: the customer's leg gets a send-only offer.
				string agentCall = SipPeer.Header(invite, "Call-ID");
				string serverTag = SipPeer.Tag(invite, "From");
				// The same agent SDP with sendrecv replaced by sendonly is what marks the hold.
				agent.Send(agent.Request("INVITE", "sip:server@127.0.0.1", agentCall, "ag4", serverTag, 2, "Contact: <sip:agent@127.0.0.1:" + agent.Port + ">\r\nContent-Type: application/sdp\r\n", string.Format(Sdp, 5000).Replace("sendrecv", "sendonly")));
				Assert.StartsWith("SIP/2.0 200", agent.ReceiveFinal("INVITE"));
				string hold = peer.ReceiveRequest("INVITE");
				Assert.Contains("a=sendonly", hold);
				// The customer answers the hold with recvonly and must receive the server's ACK
				// before the controller reports the customer as held.
				peer.Send(peer.Reply(hold, 200, "OK", null, "Content-Type: application/sdp\r\n", string.Format(Sdp, 4000).Replace("sendrecv", "recvonly")));
				Assert.StartsWith("ACK ", peer.ReceiveRequest("ACK"));
				Controller.WaitFor("Held customer");
			}
		}

		[Fact]
		public void MakeCallDialsTheDestinationAndAnswersItsChallengeWithTheConfiguredCredential()
		{
			// The third argument becomes the conversation's properties, checked at the end through
			// result.Conversation.Properties.
			ConversationResult result = core.MakeCall(new Destination("sip:pbx@127.0.0.1:" + peer.Port, PartyRole.Customer, "customer"), Controller, new System.Collections.Specialized.NameValueCollection { { "x-cr-con", "C7" } }, null);
			Assert.True(result.IsSuccess);

			string invite = peer.ReceiveRequest("INVITE");
			// Outgoing calls carry the configured user, server, in From.
			Assert.Contains("From: <sip:server@127.0.0.1", invite);
			// The 407 ends the first INVITE transaction, which the server must ACK before retrying
			// with credentials.
			peer.Send(peer.Reply(invite, 407, "Proxy Authentication Required", "p1", "Proxy-Authenticate: Digest realm=\"pbx\", nonce=\"abc123\"\r\n", null));
			Assert.StartsWith("ACK ", peer.ReceiveRequest("ACK"));

			string again = peer.ReceiveRequest("INVITE");
			// The retried INVITE keeps the Call-ID and answers the challenge in
			// Proxy-Authorization.
			Assert.Equal(SipPeer.Header(invite, "Call-ID"), SipPeer.Header(again, "Call-ID"));
			string authorization = SipPeer.Header(again, "Proxy-Authorization");
			// Digest response worked out as MD5(HA1:nonce:HA2), with HA1 =
			// MD5("server:pbx:secret") and HA2 = MD5("INVITE:" + request URI); Md5 gives lowercase
			// hex to match the header.
			string ha1 = Md5("server:pbx:secret"), ha2 = Md5("INVITE:sip:pbx@127.0.0.1:" + peer.Port);
			Assert.Contains("response=\"" + Md5(ha1 + ":abc123:" + ha2) + "\"", authorization);

			// The answer carries the offer (the INVITE had none): the ACK answers it.
			peer.Send(peer.Reply(again, 200, "OK", "p2", "Contact: <sip:pbx@127.0.0.1:" + peer.Port + ">\r\nContent-Type: application/sdp\r\n", string.Format(Sdp, 6000)));
			string ack = peer.ReceiveRequest("ACK");
			Assert.Contains("m=audio 6000", ack);
			Controller.WaitFor("Connected customer");
			Assert.Equal("C7", result.Conversation.Properties["x-cr-con"]);
		}

		[Fact]
		public void RecordingIsStartedAndStoppedThroughThePbxManagerOfTheCallersResource()
		{
			string toTag = AnsweredCall("call5");
			// x-cr-rec names the recording, x-cr-mon the channel to record and x-cr-con the
			// contact reported to the statistics callbacks. They arrive as conversation data
			// before recording is asked for.
			peer.Send(peer.Request("MESSAGE", "sip:queue@127.0.0.1", "call5", "c5", toTag, 2, "Content-Type: text/plain\r\n", "x-cr-rec=R17.1&x-cr-mon=SIP/7001-1&x-cr-con=C9"));
			Assert.StartsWith("SIP/2.0 200", peer.ReceiveFinal("MESSAGE"));
			Controller.WaitFor("Data x-cr-mon=SIP/7001-1");
			var received = new StringBuilder();
			// PlayPbx answers the recording manager's connection on the fixture's PBX listener and
			// appends each action line it receives to received.
			Thread pbxThread = ApplicationServerTests.PlayPbx(pbx, received);
			// Stored under the AppDomain data key "ApplicationServer" before recording starts.
			AppDomain.CurrentDomain.SetData("ApplicationServer", server);

			SipConversation conversation = Controller.Conversation;
			// The gateway gw1 at the peer's address is the caller's resource, so its RecordingUri
			// decides which PBX is logged into.
			Assert.Equal(1, conversation.StartRecording(0, RecordingAuthorizationMode.noforce, new RecordingSettings(), false));
			Assert.True(conversation.StopRecording());
			pbxThread.Join(5000);
			// Action lines are joined with '|'. The expected order is login with the credentials
			// from the RecordingUri, then start recording the x-cr-mon channel into "rec/R17.wav",
			// then stop.
			Assert.Equal("Action: Login|Username: admin|Secret: secret|Action: COMMAND|Command: MixMonitor start SIP/7001-1 rec/R17.wav|Action: COMMAND|Command: MixMonitor stop SIP/7001-1|", received.ToString());
			// The statistics callbacks carry the contact C9 from x-cr-con, the file name and
			// sequence 0.
			Controller.WaitFor("RecordingStart C9 rec/R17.wav 0", "RecordingStop C9");
		}

		[Fact]
		public void PropertiesMergedThroughTheDispatcherReachTheControllerAndArePublishedOnTheContact()
		{
			// The dispatcher_guid links the new conversation to contact item C7 in the dispatcher.
			var userData = new SortedList<ConversationExtraData, object> { { ConversationExtraData.dispatcher_guid, "C7" } };
			ConversationResult result = core.MakeCall(new Destination("sip:pbx@127.0.0.1:" + peer.Port, PartyRole.Customer, "customer"), Controller, new System.Collections.Specialized.NameValueCollection { { "x-cr-con", "C7" } }, userData);
			Assert.True(result.IsSuccess);
			// A client of the server's own dispatcher domain object, caching contact data, so the
			// published properties can be read back.
			var dispatcher = new DispatcherClient((IDispatcher)server.Domain["Dispatcher"], DispatcherItemTypes.Contact, DispatcherEventTypes.All, DispatcherDataModes.Cache);

			// Merging lang=nl into contact C7 must reach the conversation, and through it the
			// controller, as a Data event.
			dispatcher.TriggerItem(DispatcherItemTypes.Contact, "C7", Belnolia.DispatcherWellKnown.Contact.Triggers.MergeProperties, new System.Collections.Specialized.NameValueCollection { { "x-cr-con", "C7" }, { "lang", "nl" } });
			Controller.WaitFor("Data lang=nl");
			// The merged properties are also published back on the contact item's Properties data.
			var published = (System.Collections.Specialized.NameValueCollection)dispatcher.GetItemData(DispatcherItemTypes.Contact, "C7", Belnolia.DispatcherWellKnown.Contact.Data.Properties);
			Assert.Equal("nl", published["lang"]);
		}

		[Fact]
		public void AnAnswerThatIsNeverAcknowledgedIsSentAgainThenTheCallIsHungUp()
		{
			// T1 of 20 ms and T2 of 80 ms make retransmissions and the 64·T1 = 1280 ms timeout
			// happen within the test's waits.
			settings.T1 = 20;
			settings.T2 = 80;
			// BlackHole answers the offered party at once; the first assertion shows that answer
			// carries a=inactive media.
			Controller.OnOffered = (conversation, party) => ((SipParty)party).BlackHole();
			peer.Send(peer.Request("INVITE", "sip:queue@127.0.0.1", "call6", "c6", null, 1, "Contact: <sip:customer@127.0.0.1:" + peer.Port + ">\r\nContent-Type: application/sdp\r\n", string.Format(Sdp, 4000)));
			string first = peer.ReceiveResponse("INVITE", 200);
			Assert.Contains("a=inactive", first);
			// The peer never ACKs, so the same 200 must come again byte for byte.
			Assert.Equal(first, peer.ReceiveResponse("INVITE", 200));

			// When retransmission gives up without an ACK, the server hangs up the call with a BYE
			// on its dialog.
			string bye = peer.ReceiveRequest("BYE");
			Assert.Equal("call6", SipPeer.Header(bye, "Call-ID"));
			peer.Send(peer.Reply(bye, 200, "OK", null, null, null));
			Controller.WaitFor("Disconnected customer");
		}

		[Fact]
		public void AnAcknowledgedAnswerIsNotSentAgain()
		{
			settings.T1 = 20;
			settings.T2 = 80;
			AnsweredCall("call8");
			// 2000 ms is longer than the 1280 ms timeout at T1 = 20, so neither a retransmitted
			// 200 nor a BYE may appear once the ACK is in.
			Assert.True(peer.NothingFor(2000, m => m.StartsWith("BYE ") || m.StartsWith("SIP/2.0 200")));
		}

		[Fact]
		public void ATransferAskedByThePhoneWithReferIsDoneAndReportedInNotify()
		{
			using (SipPeer agent = new SipPeer { Server = peer.Server })
			using (SipPeer target = new SipPeer { Server = peer.Server })
			{
				Controller.OnOffered = (conversation, party) => ((SipConversation)conversation).MakeCall(party, new Destination("sip:agent@127.0.0.1:" + agent.Port, PartyRole.Agent, "agent1"));
				// The destination passed to the hook is the Refer-To user part, here 2000. It is
				// turned into an address at the target peer's port, and the transfer result
				// decides whether the REFER is accepted.
				Controller.OnTransferRequested = (conversation, party, destination) => ((SipConversation)conversation).Transfer(party, new Destination("sip:" + destination + "@127.0.0.1:" + target.Port, PartyRole.Agent, "agent2"), Controller).IsSuccess;
				peer.Send(peer.Request("INVITE", "sip:queue@127.0.0.1", "call9", "c9", null, 1, "Contact: <sip:customer@127.0.0.1:" + peer.Port + ">\r\nContent-Type: application/sdp\r\n", string.Format(Sdp, 4000)));
				string invite = agent.ReceiveRequest("INVITE");
				agent.Send(agent.Reply(invite, 200, "OK", "ag9", "Contact: <sip:agent@127.0.0.1:" + agent.Port + ">\r\nContent-Type: application/sdp\r\n", string.Format(Sdp, 5000)));
				agent.ReceiveRequest("ACK");
				string toTag = SipPeer.Tag(peer.ReceiveResponse("INVITE", 200), "To");
				peer.Send(peer.Request("ACK", "sip:queue@127.0.0.1", "call9", "c9", toTag, 1));
				Controller.WaitFor("Connected customer", "Connected agent");

				// The agent's REFER goes on the agent's dialog: that leg's Call-ID, its tag "ag9"
				// and the server's tag from the INVITE's From.
				agent.Send(agent.Request("REFER", "sip:server@127.0.0.1", SipPeer.Header(invite, "Call-ID"), "ag9", SipPeer.Tag(invite, "From"), 2, "Contact: <sip:agent@127.0.0.1:" + agent.Port + ">\r\nRefer-To: <sip:2000@127.0.0.1>\r\n"));
				Assert.StartsWith("SIP/2.0 202", agent.ReceiveFinal("REFER"));
				// Accepting a REFER starts an implicit subscription. Its first NOTIFY carries a
				// "SIP/2.0 100" status line as body, and the agent must answer it.
				string trying = agent.ReceiveRequest("NOTIFY");
				Assert.Contains("SIP/2.0 100", trying);
				agent.Send(agent.Reply(trying, 200, "OK", null, null, null));

				string transferred = target.ReceiveRequest("INVITE");
				// The transfer target is offered the customer's media, port 4000, not the agent's.
				Assert.Contains("m=audio 4000", transferred);
				// The target answers a moment later, as a person does: the core links the REFER's subscription to
				// the transfer on its own queue once the 202 is sent.
				Thread.Sleep(300);
				target.Send(target.Reply(transferred, 200, "OK", "t9", "Contact: <sip:2000@127.0.0.1:" + target.Port + ">\r\nContent-Type: application/sdp\r\n", string.Format(Sdp, 7000)));
				target.ReceiveRequest("ACK");
				// Once the target answers, the customer's leg is re-INVITEd with the target's
				// media at port 7000.
				string reinvite = peer.ReceiveRequest("INVITE");
				Assert.Contains("m=audio 7000", reinvite);
				peer.Send(peer.Reply(reinvite, 200, "OK", null, "Content-Type: application/sdp\r\n", string.Format(Sdp, 4000)));
				// TransferSucceeded comes before this re-INVITE: the customer hangs up only once its 200 is acknowledged.
				peer.ReceiveRequest("ACK");

				// Other NOTIFYs may come first, so the wait picks the one whose Subscription-State
				// is terminated; its body ends with the final "SIP/2.0 200 OK".
				string done = agent.Receive(m => m.StartsWith("NOTIFY ") && SipPeer.Header(m, "Subscription-State").StartsWith("terminated"));
				Assert.EndsWith("\r\n\r\nSIP/2.0 200 OK\r\n", done);
				Controller.WaitFor("TransferSucceeded");

				// The customer, moved to the new conversation, hangs up there.
				peer.Send(peer.Request("BYE", "sip:queue@127.0.0.1", "call9", "c9", toTag, 2));
				Assert.StartsWith("SIP/2.0 200", peer.ReceiveFinal("BYE"));
				Controller.WaitFor("Disconnected customer");
			}
		}

		[Fact]
		public void TransferByReinviteMovesThePartyToANewConversationConnectedToTheDestination()
		{
			using (SipPeer agent = new SipPeer { Server = peer.Server })
			{
				string toTag = AnsweredCall("call7");
				SipConversation first = Controller.Conversation;
				// A null party transfers the conversation's party to the destination and returns a
				// new conversation, distinct from the first.
				ConversationResult result = first.Transfer(null, new Destination("sip:agent@127.0.0.1:" + agent.Port, PartyRole.Agent, "agent1"), Controller);
				Assert.True(result.IsSuccess);
				Assert.NotSame(first, result.Conversation);

				string invite = agent.ReceiveRequest("INVITE");
				// The agent is called with the customer's media, port 4000.
				Assert.Contains("m=audio 4000", invite);
				agent.Send(agent.Reply(invite, 200, "OK", "ag7", "Contact: <sip:agent@127.0.0.1:" + agent.Port + ">\r\nContent-Type: application/sdp\r\n", string.Format(Sdp, 5000)));
				agent.ReceiveRequest("ACK");

				// The customer's leg is given the agent's media in a re-INVITE of its dialog.
				string reinvite = peer.ReceiveRequest("INVITE");
				// The re-INVITE is sent by the server inside the customer's dialog, so its From
				// tag is the server's tag that the customer got as To tag.
				Assert.Equal(toTag, SipPeer.Tag(reinvite, "From"));
				Assert.Contains("m=audio 5000", reinvite);
				peer.Send(peer.Reply(reinvite, 200, "OK", null, "Content-Type: application/sdp\r\n", string.Format(Sdp, 4000)));
				peer.ReceiveRequest("ACK");
				Controller.WaitFor("Transferring", "Connected agent", "TransferSucceeded");
				// The customer now points at the new conversation.
				Assert.Same(result.Conversation, result.Conversation.Customer.Conversation);
			}
		}

		[Fact]
		public void AnAcceptedSubscriptionIsAnsweredWithItsExpiryAndAFirstNotify()
		{
			// Request URI agent7 is the presence resource; this controller accepts every
			// subscription.
			peer.Send(peer.Request("SUBSCRIBE", "sip:agent7@127.0.0.1", "sub3", "s3", null, 1, "Contact: <sip:customer@127.0.0.1:" + peer.Port + ">\r\nEvent: presence\r\nExpires: 600\r\n"));
			string accepted = peer.ReceiveFinal("SUBSCRIBE");
			Assert.StartsWith("SIP/2.0 200", accepted);
			// The accepted Expires of 600 is echoed in the 200.
			Assert.Equal("600", SipPeer.Header(accepted, "Expires"));
			string notify = peer.ReceiveRequest("NOTIFY");
			Assert.Equal("sub3", SipPeer.Header(notify, "Call-ID"));
			// The first NOTIFY is in the subscription's dialog: same Call-ID, with the server's
			// From tag equal to the To tag of its 200.
			Assert.Equal(SipPeer.Tag(accepted, "To"), SipPeer.Tag(notify, "From"));
			Assert.StartsWith("active", SipPeer.Header(notify, "Subscription-State"));
			Controller.WaitFor("SubscriptionInitiated presence");
		}

		[Fact]
		public void ASubscriptionTheControllerAsksForDeliversTheNotifications()
		{
			// The first argument, box1, is sent as the Event header's id parameter so that
			// notifications can be matched to this subscription.
			core.InitiateSubscription("box1", "sip:agent7@127.0.0.1:" + peer.Port, "message-summary", 600);
			string subscribe = peer.ReceiveRequest("SUBSCRIBE");
			Assert.Equal("message-summary;id=box1", SipPeer.Header(subscribe, "Event"));
			Assert.Equal("600", SipPeer.Header(subscribe, "Expires"));
			// The 200's to-tag "mwi1" and Contact complete the dialog that NOTIFYs from this side
			// must use.
			peer.Send(peer.Reply(subscribe, 200, "OK", "mwi1", "Contact: <sip:agent7@127.0.0.1:" + peer.Port + ">\r\nExpires: 600\r\n", null));
			Controller.WaitFor("SubscriptionInitiated message-summary");

			string callId = SipPeer.Header(subscribe, "Call-ID");
			// Written by hand because Request always puts the customer in From: here the
			// notifier's From must carry tag mwi1, and To must carry the server's tag from the
			// SUBSCRIBE. Content-Length 20 is exactly the body's length.
			string notify = "NOTIFY sip:server@127.0.0.1 SIP/2.0\r\nVia: SIP/2.0/UDP 127.0.0.1:" + peer.Port + ";branch=z9hG4bKmwi2\r\nFrom: <sip:agent7@127.0.0.1>;tag=mwi1\r\n"
				+ "To: <sip:server@127.0.0.1>;tag=" + SipPeer.Tag(subscribe, "From") + "\r\nCall-ID: " + callId + "\r\nCSeq: 1 NOTIFY\r\nEvent: message-summary;id=box1\r\n"
				+ "Subscription-State: active;expires=600\r\nContent-Type: application/simple-message-summary\r\nContent-Length: 20\r\n\r\nMessages-Waiting: ye";
			peer.Send(notify);
			Assert.StartsWith("SIP/2.0 200", peer.ReceiveFinal("NOTIFY"));
			// The controller reports the message-summary handler's last body, which is the
			// NOTIFY's body.
			Controller.WaitFor("Notification message-summary Messages-Waiting: ye");
		}

		[Fact]
		public void TheServerRegistersAtTheRegistrationAddressAnsweringTheChallenge()
		{
			// Set after Start on the settings the core holds; the cleaner's rounds pick it up.
			settings.RegistrationAddress = "sip:server@127.0.0.1:" + peer.Port;
			// The cleaner thread makes its first round 10 s after the start.
			string register = peer.Receive(m => m.StartsWith("REGISTER "), 20);
			// The REGISTER's request URI is the registration address without its user part.
			Assert.StartsWith("REGISTER sip:127.0.0.1:" + peer.Port + " ", register);
			peer.Send(peer.Reply(register, 401, "Unauthorized", "reg2", "WWW-Authenticate: Digest realm=\"pbx\", nonce=\"n0nce\"\r\n", null));

			string again = peer.ReceiveRequest("REGISTER");
			Assert.Equal(SipPeer.Header(register, "Call-ID"), SipPeer.Header(again, "Call-ID"));
			// The retried REGISTER keeps the Call-ID and increments CSeq to 2.
			Assert.Equal("2 REGISTER", SipPeer.Header(again, "CSeq"));
			// Same digest as for INVITE, with method REGISTER and the registrar URI in HA2.
			string ha1 = Md5("server:pbx:secret"), ha2 = Md5("REGISTER:sip:127.0.0.1:" + peer.Port);
			Assert.Contains("response=\"" + Md5(ha1 + ":n0nce:" + ha2) + "\"", SipPeer.Header(again, "Authorization"));
			peer.Send(peer.Reply(again, 200, "OK", "reg2", "Expires: 600\r\n", null));
			// Once registered for 600 s, no further REGISTER may follow within 1.5 s.
			Assert.True(peer.NothingFor(1500, m => m.StartsWith("REGISTER ")));
		}

		[Fact]
		public void ACallRingingLongerThanTheTransactionTimeoutCanStillBeAnswered()
		{
			settings.T1 = 20;
			settings.T2 = 80;
			core.MakeCall(new Destination("sip:pbx@127.0.0.1:" + peer.Port, PartyRole.Customer, "customer"), Controller, new System.Collections.Specialized.NameValueCollection(), null);
			string invite = peer.ReceiveRequest("INVITE");
			peer.Send(peer.Reply(invite, 180, "Ringing", "r10", null, null));
			// Waits 64·T1 = 1280 ms, plus 700 ms, past the INVITE transaction timeout. After the
			// 180, the late 200 must still be ACKed and connect.
			Thread.Sleep(64 * 20 + 700);
			peer.Send(peer.Reply(invite, 200, "OK", "r10", "Contact: <sip:pbx@127.0.0.1:" + peer.Port + ">\r\nContent-Type: application/sdp\r\n", string.Format(Sdp, 6000)));
			Assert.StartsWith("ACK ", peer.ReceiveRequest("ACK"));
			Controller.WaitFor("Connected customer");
		}

		[Fact]
		public void AnOfferedCallIsRedirectedWithTheConversationIdInTheNewAddress()
		{
			// Redirect is done from inside the offer callback, so the INVITE's final answer is the
			// 302.
			Controller.OnOffered = (conversation, party) => ((SipConversation)conversation).Redirect(new Destination("sip:other@127.0.0.1", PartyRole.Customer, "other"));
			peer.Send(peer.Request("INVITE", "sip:queue@127.0.0.1", "call11", "c11", null, 1, "Contact: <sip:customer@127.0.0.1:" + peer.Port + ">\r\nContent-Type: application/sdp\r\n", string.Format(Sdp, 4000)));
			string moved = peer.ReceiveFinal("INVITE");
			Assert.StartsWith("SIP/2.0 302", moved);
			// The new address carries the conversation's id as an x-cr-id URI header in the
			// Contact.
			Assert.Equal("<sip:other@127.0.0.1?x-cr-id=" + Controller.Conversation.Id + ">", SipPeer.Header(moved, "Contact"));
			// An ACK for a non-2xx final belongs to the INVITE transaction, so it reuses the
			// INVITE's branch and the To tag of the 302.
			peer.Send(peer.Request("ACK", "sip:queue@127.0.0.1", "call11", "c11", SipPeer.Tag(moved, "To"), 1, null, null, null, peer.LastBranch));
			Controller.WaitFor("Disconnected customer");
		}

		[Fact]
		public void TheControllerHoldsAndRetrievesTheOtherPartyOfTheAgent()
		{
			using (SipPeer agent = new SipPeer { Server = peer.Server })
			{
				string agentInvite;
				string toTag = BridgedCall("call12", agent, out agentInvite);
				SipConversation conversation = Controller.Conversation;

				// Holding the agent's other party sends a sendonly re-INVITE to the customer; the
				// agent is not re-INVITEd.
				Assert.True(conversation.Hold(conversation.Agent).IsSuccess);
				string hold = peer.ReceiveRequest("INVITE");
				Assert.Contains("a=sendonly", hold);
				peer.Send(peer.Reply(hold, 200, "OK", null, "Content-Type: application/sdp\r\n", string.Format(Sdp, 4000).Replace("sendrecv", "recvonly")));
				Controller.WaitFor("Held customer");

				// Clears the events seen so far; otherwise "Connected customer" from setting up
				// the call would satisfy the wait after Retrieve at once.
				Controller.Forget();
				Assert.True(conversation.Retrieve(conversation.Agent).IsSuccess);
				// The predicate skips any re-INVITE still coming from the hold and waits for the
				// one that restores sendrecv with the agent's media, port 5000.
				string retrieve = peer.Receive(m => m.StartsWith("INVITE ") && m.Contains("a=sendrecv"));
				Assert.Contains("m=audio 5000", retrieve);
				peer.Send(peer.Reply(retrieve, 200, "OK", null, "Content-Type: application/sdp\r\n", string.Format(Sdp, 4000)));
				Controller.WaitFor("Connected customer");
			}
		}

		[Fact]
		public void ClearingTheConversationHangsUpEveryLeg()
		{
			using (SipPeer agent = new SipPeer { Server = peer.Server })
			{
				string agentInvite;
				BridgedCall("call13", agent, out agentInvite);
				// Clear returns both parties, and each leg then gets a BYE on its own dialog.
				Assert.Equal(2, Controller.Conversation.Clear().Parties.Length);
				string bye = peer.ReceiveRequest("BYE");
				peer.Send(peer.Reply(bye, 200, "OK", null, null, null));
				string agentBye = agent.ReceiveRequest("BYE");
				Assert.Equal(SipPeer.Header(agentInvite, "Call-ID"), SipPeer.Header(agentBye, "Call-ID"));
				agent.Send(agent.Reply(agentBye, 200, "OK", null, null, null));
				Controller.WaitFor("Disconnected customer", "Disconnected agent");
			}
		}

		[Fact]
		public void AConferenceConnectsTheAgentAndTheCustomerToTheControllersBridge()
		{
			using (SipPeer agent = new SipPeer { Server = peer.Server })
			using (SipPeer bridge = new SipPeer { Server = peer.Server })
			{
				string agentInvite;
				BridgedCall("call14", agent, out agentInvite);
				// GetResource returns this destination only for the conference role, so the bridge
				// peer is where both legs are sent.
				Controller.Resource = new Destination("sip:conf@127.0.0.1:" + bridge.Port, PartyRole.Conference, "sip:conf@127.0.0.1:" + bridge.Port);
				SipConversation conversation = Controller.Conversation;

				PartyArrayResult result = conversation.Conference(conversation.Agent);
				Assert.Equal(2, result.Parties.Length);
				Controller.WaitFor("Conference True");
				// One INVITE per party: one carries the agent's media (5000), the other the
				// customer's (4000), and they must be separate dialogs, hence two distinct
				// Call-IDs.
				string[] legs = { bridge.ReceiveRequest("INVITE"), bridge.ReceiveRequest("INVITE") };
				Assert.Single(legs, l => l.Contains("m=audio 5000"));
				Assert.Single(legs, l => l.Contains("m=audio 4000"));
				Assert.Equal(2, legs.Select(l => SipPeer.Header(l, "Call-ID")).Distinct().Count());
				Assert.True(conversation.IsConference);
			}
		}

		/// <summary>A customer's call (from the peer) connected by the controller to the agent's phone; returns the customer's dialog tag.</summary>
		private string BridgedCall(string callId, SipPeer agent, out string agentInvite)
		{
			Controller.OnOffered = (conversation, party) => ((SipConversation)conversation).MakeCall(party, new Destination("sip:agent@127.0.0.1:" + agent.Port, PartyRole.Agent, "agent1"));
			// Derives the From tag from the Call-ID, for example "call12" becomes "c12" and the
			// agent's tag "agc12", so every test's dialogs have distinct tags.
			string tag = callId.Replace("call", "c");
			peer.Send(peer.Request("INVITE", "sip:queue@127.0.0.1", callId, tag, null, 1, "Contact: <sip:customer@127.0.0.1:" + peer.Port + ">\r\nContent-Type: application/sdp\r\n", string.Format(Sdp, 4000)));
			agentInvite = agent.ReceiveRequest("INVITE");
			agent.Send(agent.Reply(agentInvite, 200, "OK", "ag" + tag, "Contact: <sip:agent@127.0.0.1:" + agent.Port + ">\r\nContent-Type: application/sdp\r\n", string.Format(Sdp, 5000)));
			agent.ReceiveRequest("ACK");
			string toTag = SipPeer.Tag(peer.ReceiveResponse("INVITE", 200), "To");
			peer.Send(peer.Request("ACK", "sip:queue@127.0.0.1", callId, tag, toTag, 1));
			Controller.WaitFor("Connected customer", "Connected agent");
			return toTag;
		}

		[Fact]
		public void ACallWhoseDialogThePhoneNoLongerKnowsIsEnded()
		{
			// 1 asks the cleaner thread to probe answered dialogs. The probe is an in-dialog INFO,
			// and a 481 answer means the phone no longer knows the dialog.
			settings.ValidDialogCheck = 1;
			AnsweredCall("call15");
			// The cleaner thread makes its first round 10 s after the start.
			string info = peer.Receive(m => m.StartsWith("INFO "), 20);
			Assert.Equal("call15", SipPeer.Header(info, "Call-ID"));
			peer.Send(peer.Reply(info, 481, "Call/Transaction Does Not Exist", null, null, null));
			// On that 481 the server hangs up the call with a BYE and reports the party
			// disconnected.
			Assert.StartsWith("BYE ", peer.ReceiveRequest("BYE"));
			Controller.WaitFor("Disconnected customer");
		}

		[Fact]
		public void RequestsAndCallsGoOverTheTcpChannel()
		{
			using (var client = new TcpClient())
			{
				client.Connect(IPAddress.Loopback, settings.Channels[1].PublicPort);
				NetworkStream stream = client.GetStream();
				// The same OPTIONS text as over UDP, with only the Via transport changed to TCP.
				// The reply comes back on the same connection.
				string options = peer.Request("OPTIONS", "sip:server@127.0.0.1", "tcp1", "t1", null, 1).Replace("SIP/2.0/UDP", "SIP/2.0/TCP");
				byte[] data = Encoding.UTF8.GetBytes(options);
				stream.Write(data, 0, data.Length);
				Assert.StartsWith("SIP/2.0 200", ReadTcp(stream));
			}

			var pbxSide = new TcpListener(IPAddress.Loopback, 0);
			pbxSide.Start();
			try
			{
				int port = ((IPEndPoint)pbxSide.LocalEndpoint).Port;
				// ";transport=tcp" in the destination makes the server open a TCP connection to
				// the listener instead of sending over UDP.
				core.MakeCall(new Destination("sip:pbx@127.0.0.1:" + port + ";transport=tcp", PartyRole.Customer, "customer"), Controller, new System.Collections.Specialized.NameValueCollection(), null);
				using (TcpClient connection = pbxSide.AcceptTcpClient())
				{
					NetworkStream stream = connection.GetStream();
					string invite = ReadTcp(stream);
					Assert.StartsWith("INVITE sip:pbx@127.0.0.1:" + port, invite);
					// The Via names the TCP channel and its public port.
					Assert.StartsWith("SIP/2.0/TCP 127.0.0.1:" + settings.Channels[1].PublicPort, SipPeer.Header(invite, "Via"));
					// Reply only builds text from the request, so the UDP peer's helper is reused
					// for the TCP answer.
					byte[] ok = Encoding.UTF8.GetBytes(peer.Reply(invite, 200, "OK", "tcp2", "Contact: <sip:pbx@127.0.0.1:" + port + ";transport=tcp>\r\nContent-Type: application/sdp\r\n", string.Format(Sdp, 6000)));
					stream.Write(ok, 0, ok.Length);
					Assert.StartsWith("ACK ", ReadTcp(stream));
					Controller.WaitFor("Connected customer");
				}
			}
			finally
			{
				pbxSide.Stop();
			}
		}

		/// <summary>One SIP message from a TCP stream (headers, then Content-Length bytes).</summary>
		private static string ReadTcp(NetworkStream stream)
		{
			// ReadByte and Read throw an IOException when nothing arrives within 10 s.
			stream.ReadTimeout = 10000;
			var head = new StringBuilder();
			// Reads one byte at a time because the body's length is known only after the blank
			// line that ends the headers.
			while (!head.ToString().EndsWith("\r\n\r\n"))
			{
				int b = stream.ReadByte();
				if (b < 0)
					throw new IOException("Connection closed");
				head.Append((char)b);
			}
			// Content-Length is matched at the start of any header line, in any case; without it
			// the body is empty.
			Match length = Regex.Match(head.ToString(), "^Content-Length:\\s*(\\d+)", RegexOptions.Multiline | RegexOptions.IgnoreCase);
			byte[] body = new byte[length.Success ? int.Parse(length.Groups[1].Value) : 0];
			for (int read = 0; read < body.Length;)
				read += stream.Read(body, read, body.Length - read);
			// Headers are appended byte by byte as characters, then the body is appended after
			// UTF-8 decoding.
			return head + Encoding.UTF8.GetString(body);
		}

		[Fact]
		public void ClearingARingingOutgoingCallCancelsIt()
		{
			ConversationResult result = core.MakeCall(new Destination("sip:pbx@127.0.0.1:" + peer.Port, PartyRole.Customer, "customer"), Controller, new System.Collections.Specialized.NameValueCollection(), null);
			string invite = peer.ReceiveRequest("INVITE");
			peer.Send(peer.Reply(invite, 180, "Ringing", "r16", null, null));
			Controller.WaitFor("Ringing customer");

			((SipConversation)result.Conversation).Clear();
			string cancel = peer.ReceiveRequest("CANCEL");
			// The CANCEL repeats the INVITE's Via, including the branch, so the peer can match it
			// to the pending INVITE.
			Assert.Equal(SipPeer.Header(invite, "Via"), SipPeer.Header(cancel, "Via"));
			peer.Send(peer.Reply(cancel, 200, "OK", "r16", null, null));
			// After the CANCEL's 200, the peer ends the INVITE with 487. The server must ACK that
			// final and only then report the disconnection.
			peer.Send(peer.Reply(invite, 487, "Request Terminated", "r16", null, null));
			Assert.StartsWith("ACK ", peer.ReceiveRequest("ACK"));
			Controller.WaitFor("Disconnected customer");
		}

		[Fact]
		public void AnAgentLoggedInAtARegisteredPhoneIsReachedThroughItsAssociation()
		{
			string contact = "sip:7001@127.0.0.1:" + peer.Port;
			// Registers as 7001, phone P1 from the admin data, at the peer's port.
			peer.Send(peer.Request("REGISTER", "sip:127.0.0.1", "reg3", "r3", null, 1, "Contact: <" + contact + ">\r\nExpires: 300\r\n", null, "sip:7001@127.0.0.1"));
			Assert.StartsWith("SIP/2.0 200", peer.ReceiveFinal("REGISTER"));

			// Looks up the phone by short code and returns the code.
			Assert.Equal("7001", core.PhoneExists("7001"));
			bool found;
			// Associating A1 with phone 7001 returns P1's location, L1, and sets found.
			Assert.Equal("L1", core.SetAssociationId("7001", "A1", out found, false));
			Assert.True(found);
			// The association resolves to the contact registered for the phone; after removal it
			// resolves to null.
			Assert.Equal(contact, core.UriByAssociationId("A1"));

			core.RemoveAssociationId("A1");
			Assert.Null(core.UriByAssociationId("A1"));
		}

		[Fact]
		public void AReferOutsideAnyDialogAsksTheControllerToCallOrToOpenAPage()
		{
			Controller.Accept = true;
			// A REFER outside any dialog is a request from the phone at its Contact to call the
			// Refer-To target. The requestor reported is that Contact URI.
			peer.Send(peer.Request("REFER", "sip:server@127.0.0.1", "refer2", "f2", null, 1, "Contact: <sip:7001@127.0.0.1:" + peer.Port + ">\r\nRefer-To: <sip:555@127.0.0.1>\r\n"));
			Assert.StartsWith("SIP/2.0 202", peer.ReceiveFinal("REFER"));
			Controller.WaitFor("MakeCallRequested sip:7001@127.0.0.1:" + peer.Port + " sip:555@127.0.0.1");
			// With Accept true the REFER gets 202, then a NOTIFY whose body carries a "SIP/2.0
			// 100" status.
			Assert.Contains("SIP/2.0 100", peer.ReceiveRequest("NOTIFY"));

			Controller.Accept = false;
			// A Refer-To that is not a sip URI is reported as a page to open. Accept false makes
			// the controller refuse it, and the REFER gets 500.
			peer.Send(peer.Request("REFER", "sip:server@127.0.0.1", "refer3", "f3", null, 1, "Contact: <sip:7001@127.0.0.1:" + peer.Port + ">\r\nRefer-To: <http://crm.example/contact/7>\r\n"));
			Assert.StartsWith("SIP/2.0 500", peer.ReceiveFinal("REFER"));
			Controller.WaitFor("PopupRequested sip:7001@127.0.0.1:" + peer.Port + " <http://crm.example/contact/7>");
		}

		[Fact]
		public void AReinviteOfNoDialogOrWithAnOlderSequenceIsRefused()
		{
			// A To tag ("gone") on an INVITE makes it a re-INVITE; with no such dialog the answer
			// is 481.
			peer.Send(peer.Request("INVITE", "sip:queue@127.0.0.1", "nodialog", "c17", "gone", 1, "Contact: <sip:customer@127.0.0.1:" + peer.Port + ">\r\n"));
			Assert.StartsWith("SIP/2.0 481", peer.ReceiveFinal("INVITE"));

			string toTag = AnsweredCall("call18");
			// CSeq 0 is lower than the 1 of the dialog's first INVITE, so the re-INVITE is refused
			// with 500, and the refusal echoes that CSeq.
			peer.Send(peer.Request("INVITE", "sip:queue@127.0.0.1", "call18", "c18", toTag, 0, "Contact: <sip:customer@127.0.0.1:" + peer.Port + ">\r\nContent-Type: application/sdp\r\n", string.Format(Sdp, 4000)));
			string refused = peer.ReceiveFinal("INVITE");
			Assert.StartsWith("SIP/2.0 500", refused);
			Assert.Equal("0 INVITE", SipPeer.Header(refused, "CSeq"));
		}

		/// <summary>
		/// Has the server answer the peer's INVITE itself through BlackHole, ACKs the answer with
		/// CSeq 1 and returns the server's To tag for later in-dialog requests. Tags follow the
		/// same pattern as BridgedCall, "call3" becoming "c3".
		/// </summary>
		private string AnsweredCall(string callId)
		{
			Controller.OnOffered = (conversation, party) => ((SipParty)party).BlackHole();
			string tag = callId.Replace("call", "c");
			peer.Send(peer.Request("INVITE", "sip:queue@127.0.0.1", callId, tag, null, 1, "Contact: <sip:customer@127.0.0.1:" + peer.Port + ">\r\nContent-Type: application/sdp\r\n", string.Format(Sdp, 4000)));
			string answer = peer.ReceiveResponse("INVITE", 200);
			string toTag = SipPeer.Tag(answer, "To");
			peer.Send(peer.Request("ACK", "sip:queue@127.0.0.1", callId, tag, toTag, 1));
			Controller.WaitFor("Connected customer");
			return toTag;
		}

		/// <summary>
		/// Lowercase hexadecimal MD5 of the UTF-8 text, the form a digest response takes in the
		/// Authorization headers.
		/// </summary>
		private static string Md5(string text)
		{
			using (var md5 = System.Security.Cryptography.MD5.Create())
				return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
		}

		/// <summary>A SIP user agent played by the test: sends what it is told, reads what comes.</summary>
		private sealed class SipPeer : IDisposable
		{
			/// <summary>
			/// Bound to an ephemeral loopback port, which is the Port used in Via and Contact
			/// headers.
			/// </summary>
			private readonly UdpClient socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
			/// <summary>
			/// Messages read but not yet asked for. Waiting for one kind of message keeps any other
			/// that arrives first for a later call.
			/// </summary>
			private readonly List<string> pending = new List<string>();

			public IPEndPoint Server { get; set; }
			public int Port { get { return ((IPEndPoint)socket.Client.LocalEndPoint).Port; } }
			/// <summary>
			/// Kept so that a CANCEL, or the ACK of a non-2xx final, can reuse the INVITE's branch.
			/// </summary>
			public string LastBranch { get; private set; }

			/// <summary>
			/// Builds a complete request with a Via at this peer's port and a fresh branch unless
			/// one is given. From is always the customer URI with fromTag, and To is toUri, or the
			/// request URI, with toTag when given. Content-Length counts UTF-8 bytes of the body.
			/// </summary>
			public string Request(string method, string uri, string callId, string fromTag, string toTag, int cseq, string headers = null, string body = null, string toUri = null, string branch = null)
			{
				// The branch starts with the "z9hG4bK" prefix that marks a branch as unique per
				// transaction; 12 hex digits of a new Guid make it unique.
				LastBranch = branch ?? "z9hG4bK" + Guid.NewGuid().ToString("N").Substring(0, 12);
				string to = toUri ?? uri;
				return method + " " + uri + " SIP/2.0\r\n"
					+ "Via: SIP/2.0/UDP 127.0.0.1:" + Port + ";branch=" + LastBranch + "\r\n"
					+ "From: <sip:customer@127.0.0.1>;tag=" + fromTag + "\r\n"
					+ "To: <" + to + ">" + (toTag == null ? "" : ";tag=" + toTag) + "\r\n"
					+ "Call-ID: " + callId + "\r\n"
					+ "CSeq: " + cseq + " " + (method == "ACK" ? "ACK" : method) + "\r\n"
					+ "Max-Forwards: 70\r\n"
					+ (headers ?? "")
					+ "Content-Length: " + Encoding.UTF8.GetByteCount(body ?? "") + "\r\n\r\n" + (body ?? "");
			}

			/// <summary>
			/// Copies the Via, From, To, Call-ID and CSeq lines from the request in that order;
			/// every Via line is kept, as a response must. The to-tag is added only when the
			/// request's To has none, so replies inside an existing dialog keep its tag and may
			/// pass null.
			/// </summary>
			public string Reply(string request, int code, string reason, string toTag, string headers, string body)
			{
				StringBuilder sb = new StringBuilder("SIP/2.0 " + code + " " + reason + "\r\n");
				foreach (string name in new[] { "Via", "From", "To", "Call-ID", "CSeq" })
					foreach (string line in request.Split(new[] { "\r\n" }, StringSplitOptions.None).Where(l => l.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase)))
						sb.Append(name == "To" && toTag != null && !line.Contains("tag=") ? line + ";tag=" + toTag : line).Append("\r\n");
				sb.Append(headers ?? "").Append("Content-Length: " + Encoding.UTF8.GetByteCount(body ?? "") + "\r\n\r\n").Append(body ?? "");
				return sb.ToString();
			}

			public void Send(string message)
			{
				byte[] data = Encoding.UTF8.GetBytes(message);
				socket.Send(data, data.Length, Server);
			}

			/// <summary>
			/// Returns, and removes, the first buffered message the predicate accepts. Otherwise it
			/// reads more datagrams, with the receive timeout set to the time left, until the
			/// deadline. On timeout it throws, listing the first line of every unmatched message.
			/// </summary>
			public string Receive(Func<string, bool> wanted, int seconds = 10)
			{
				DateTime end = DateTime.Now.AddSeconds(seconds);
				while (true)
				{
					string found = pending.FirstOrDefault(wanted);
					if (found != null)
					{
						pending.Remove(found);
						return found;
					}
					int left = (int)end.Subtract(DateTime.Now).TotalMilliseconds;
					if (left <= 0)
						throw new TimeoutException("Nothing expected came; got: " + string.Join(" | ", pending.Select(p => p.Split('\r')[0])));
					socket.Client.ReceiveTimeout = left;
					IPEndPoint from = null;
					try
					{
						// A receive timeout raises SocketException, which is swallowed so the loop
						// checks the buffer and the deadline again.
						pending.Add(Encoding.UTF8.GetString(socket.Receive(ref from)));
					}
					catch (SocketException)
					{
					}
				}
			}

			/// <summary>True when nothing of the kind comes within the time.</summary>
			public bool NothingFor(int milliseconds, Func<string, bool> unwanted)
			{
				try
				{
					DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
					while (DateTime.Now < end)
					{
						// At least 1 ms, because a ReceiveTimeout of 0 would wait without limit.
						socket.Client.ReceiveTimeout = Math.Max(1, (int)end.Subtract(DateTime.Now).TotalMilliseconds);
						IPEndPoint from = null;
						try
						{
							if (unwanted(Encoding.UTF8.GetString(socket.Receive(ref from))))
								return false;
						}
						catch (SocketException)
						{
						}
					}
					return true;
				}
				finally
				{
					// Resets the socket to no timeout so later reads are not cut short by a
					// leftover value.
					socket.Client.ReceiveTimeout = 0;
				}
			}

			public string ReceiveRequest(string method)
			{
				return Receive(m => m.StartsWith(method + " "));
			}

			public string ReceiveResponse(string method, int code)
			{
				// Matches the status code and the CSeq method, so a 200 for a BYE is not taken for
				// the INVITE's 200.
				return Receive(m => m.StartsWith("SIP/2.0 " + code + " ") && Header(m, "CSeq").EndsWith(" " + method));
			}

			public string ReceiveFinal(string method)
			{
				// Any non-1xx response whose CSeq names the method.
				return Receive(m => m.StartsWith("SIP/2.0 ") && !m.StartsWith("SIP/2.0 1") && Header(m, "CSeq").EndsWith(" " + method));
			}

			public static string Header(string message, string name)
			{
				// Finds the first line starting with the header name, in any case. Lines end with
				// "\r\n", so the lazy group stops before the "\r" at the end of the line; for
				// example "CSeq: 2 REGISTER" gives "2 REGISTER". It returns null when the header
				// is missing.
				Match m = Regex.Match(message, "^" + Regex.Escape(name) + ":\\s*(.*?)\r$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
				return m.Success ? m.Groups[1].Value : null;
			}

			public static string Tag(string message, string header)
			{
				// A missing header becomes an empty string, so the result is null rather than an
				// exception. The tag ends at ';', '>' or whitespace.
				Match m = Regex.Match(Header(message, header) ?? "", "tag=([^;>\\s]+)");
				return m.Success ? m.Groups[1].Value : null;
			}

			public void Dispose()
			{
				socket.Close();
			}
		}
	}

	/// <summary>Hands every conversation the test's controller (the SIP server builds it by type name).</summary>
	public class TestControllerMaster : ICtiControllerMaster
	{
		/// <summary>
		/// Set by the fixture before the core is built; every conversation, and the Controllers
		/// list, get this one instance.
		/// </summary>
		public static TestController Controller;
		public SipServerSettings Settings { get; set; }
		public ICtiCore Core { get; set; }
		public ICtiController GetController(ICtiConversation conversation) { return Controller; }
		public ICtiController[] Controllers { get { return new ICtiController[] { Controller }; } }
	}

	/// <summary>Records what the SIP server reports, as "Event role"; acts on an offered party when told to.</summary>
	public class TestController : ICtiController
	{
		/// <summary>
		/// Filled from the server's threads; the seen list is only touched by the test thread in
		/// WaitFor and Forget.
		/// </summary>
		private readonly BlockingCollection<string> events = new BlockingCollection<string>();
		private readonly List<string> seen = new List<string>();
		public Action<ICtiConversation, ICtiParty> OnOffered;

		private static string Who(ICtiParty party)
		{
			// Events name the party by role, falling back to its address for parties that are
			// neither customer nor agent.
			return party.IsRoleCustomer ? "customer" : party.IsRoleAgent ? "agent" : party.Address;
		}

		/// <summary>Forgets the events seen so far.</summary>
		public void Forget()
		{
			seen.Clear();
		}

		/// <summary>Waits until each of the events has come (in any order).</summary>
		public void WaitFor(params string[] expected)
		{
			DateTime end = DateTime.Now.AddSeconds(10);
			while (expected.Any(e => !seen.Contains(e)))
			{
				string next;
				if (!events.TryTake(out next, (int)Math.Max(0, end.Subtract(DateTime.Now).TotalMilliseconds)))
					throw new TimeoutException("Missing " + string.Join(", ", expected.Where(e => !seen.Contains(e))) + "; seen " + string.Join(", ", seen));
				seen.Add(next);
			}
		}

		public SipConversation Conversation;

		public void EvtPartyOffered(ICtiConversation conversation, ICtiParty party)
		{
			// Stored before the event is queued, so once "Offered" has been waited for the test
			// can use Conversation. Tests that never see an offer read the conversation set by an
			// earlier event in the same test.
			Conversation = (SipConversation)conversation;
			events.Add("Offered " + Who(party));
			// The hook runs inside the server's callback, which is why answering, redirecting or
			// bridging happens as part of the offer.
			OnOffered?.Invoke(conversation, party);
		}

		public void EvtPartyConnected(ICtiConversation conversation, ICtiParty party) { events.Add("Connected " + Who(party)); }
		public void EvtHiddenPartyConnected(ICtiConversation conversation, ICtiParty party) { }
		public void EvtPartyHeld(ICtiConversation conversation, ICtiParty party) { events.Add("Held " + Who(party)); }
		public void EvtPartyDialing(ICtiConversation conversation, ICtiParty party) { }
		public void EvtPartyRinging(ICtiConversation conversation, ICtiParty party) { events.Add("Ringing " + Who(party)); }
		public void EvtPartyDisconnected(ICtiConversation conversation, ICtiParty party, int clearInfo) { events.Add("Disconnected " + Who(party)); }
		public void EvtHiddenPartyDisconnected(ICtiConversation conversation, ICtiParty party, int clearInfo) { }
		public void EvtConferenceStatusChanged(ICtiConversation conversation, bool conference) { events.Add("Conference " + conference); }
		public void EvtConversationDataChanged(ICtiConversation conversation, IConversationProperties properties)
		{
			// One event per property, for example "Data lang=fr", so a test can wait for one key
			// without knowing the others.
			foreach (string key in properties.ToNameValueCollection().AllKeys)
				events.Add("Data " + key + "=" + properties[key]);
		}
		public void EvtTransferring(ICtiConversation from, ICtiParty[] removed, ICtiConversation to, ICtiParty[] added) { events.Add("Transferring"); }
		public void EvtDtmfReceived(ICtiConversation conversation, ICtiParty party, string signal) { events.Add("Dtmf " + signal); }
		public void EvtTransferSucceeded(ICtiConversation conversation) { events.Add("TransferSucceeded"); }
		public void EvtTransferFailed(ICtiConversation conversation) { }
		/// <summary>
		/// The in-conversation popup request is always refused and recorded nowhere.
		/// </summary>
		public bool EvtPopupRequested(ICtiConversation conversation, ICtiParty party, string destination) { return false; }
		public bool Accept;
		/// <summary>
		/// Records requestor and destination; the result, Accept, decides whether the out-of-dialog
		/// REFER is accepted.
		/// </summary>
		public bool EvtPopupRequested(string requestor, string destination) { events.Add("PopupRequested " + requestor + " " + destination); return Accept; }
		public Func<ICtiConversation, ICtiParty, string, bool> OnTransferRequested;
		/// <summary>
		/// With no hook set, transfer requests are refused.
		/// </summary>
		public bool EvtTransferRequested(ICtiConversation conversation, ICtiParty party, string destination) { return OnTransferRequested != null && OnTransferRequested(conversation, party, destination); }
		public bool EvtMakeCallRequested(string requestor, Destination destination) { events.Add("MakeCallRequested " + requestor + " " + destination.RawValue); return Accept; }
		/// <summary>
		/// Every incoming subscription is accepted.
		/// </summary>
		public bool EvtSubscriptionRequested(string resource, string subscriber, string eventPackage) { return true; }
		public void EvtSubscriptionInitiated(object subscription) { events.Add("SubscriptionInitiated " + ((Subscription)subscription).EventName); }
		public void EvtSubscriptionTerminated(object subscription) { }
		public void EvtNotificationReceived(object subscription)
		{
			// Only a message-summary handler exposes the last NOTIFY body, which is appended to
			// the event.
			var summary = ((Subscription)subscription).EventPackageHandler as MessageSummaryEventHandler;
			events.Add("Notification " + ((Subscription)subscription).EventName + (summary == null ? "" : " " + summary.LastBody));
		}
		public Destination Resource;
		/// <summary>
		/// Only the conference role gets a resource, the bridge destination set by the conference
		/// test; other roles get null.
		/// </summary>
		public Destination GetResource(ICtiConversation conversation, PartyRole role) { return role == PartyRole.Conference ? Resource : null; }
		/// <summary>
		/// Returns the destination unchanged, so tests dial exactly the address they give.
		/// </summary>
		public Destination GetInternalDestinationMapping(ICtiConversation conversation, Destination destination, string internalDestination) { return destination; }
		public void StatPhoneContactRecordingStart(string contactId, string fileName, string sequence) { events.Add("RecordingStart " + contactId + " " + fileName + " " + sequence); }
		public void StatPhoneContactRecordingStop(string contactId) { events.Add("RecordingStop " + contactId); }
		public string TraceInfo { get { return ""; } }
	}
}
