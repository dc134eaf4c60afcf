using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Configuration;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.ApplicationServer.Server;

namespace BackEnd.Tests
{
	/// <summary>An application of the tests: answers with its greeting setting and the path.</summary>
	public class EchoApplication : BaseApplication
	{
		public EchoApplication(IDomain domain, HttpDomainSettings domainSettings) : base(domain, domainSettings) { }

		public override void ProcessRequest(IHttpRequest request)
		{
			request.Response.SendText(Settings["greeting"] + " " + request.Url.AbsolutePath + " " + (Domain["Dispatcher"] != null));
		}
	}

	/// <summary>An application of the tests that refuses to start.</summary>
	public class NotStartingApplication : BaseApplication
	{
		public override bool Start() { return false; }
	}

	/// <summary>An application of the tests that installs a token check for the domain and serves only known callers.</summary>
	public class PrivateApplication : BaseApplication, IAuthenticationProvider
	{
		public PrivateApplication(IDomain domain, HttpDomainSettings domainSettings) : base(domain, domainSettings) { }

		public override bool Load(string appID, IApplicationDefinition appDefinition)
		{
			DomainSettings.AuthenticationProvider = this;
			return base.Load(appID, appDefinition);
		}

		public override bool IsAuthorized(IHttpRequest request, IUserCredentials user) { return user != null; }

		public override void ProcessRequest(IHttpRequest request) { request.Response.SendText("private"); }

		public IUserCredentials Authenticate(IHttpRequest request)
		{
			return request.Headers["Authorization"]?.Value == "Bearer good" ? new Credentials() : null;
		}

		public int RequestAuthentication(IHttpRequest request)
		{
			request.Response.Headers.Set(new HttpHeader("WWW-Authenticate", "Bearer realm=\"" + request.Url.Host + "\""));
			return 401;
		}

		public string SignAuthentication(IUserCredentials user) { return null; }
		public string ReadIdentity(string token) { return null; }

		private class Credentials : IUserCredentials
		{
			public ZalriRex.AuthenticationMode Mode { get { return ZalriRex.AuthenticationMode.Bearer; } }
			public IAuthenticationProvider Issuer { get { return null; } }
			public string UserId { get { return "A1"; } }
			public string UserAccount { get { return "a1"; } }
			public string SessionId { get { return null; } }
			public DateTime IssuedAt { get { return DateTime.Now; } }
			public DateTime ExpiresAt { get { return DateTime.Now; } }
			public System.Security.Principal.IIdentity SystemIdentity { get { return null; } }
		}
	}

	public class ApplicationServerTests
	{
		internal static int FreePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		/// <summary>A settings file of the body's applications, with the admin data of the file in the domain when one is given.</summary>
		internal static string WriteSettings(string body, out int port, string adminDataFile = null)
		{
			port = FreePort();
			string path = Path.Combine(Path.GetTempPath(), "appserver-" + Guid.NewGuid().ToString("N") + ".xml");
			string domain = adminDataFile == null ? "" : "<object key=\"AdminAccess\" type=\"ZalriRex.Admin.AdminAccess, ZalriRex.ApplicationServer\"><setting name=\"dataFile\" value=\"" + adminDataFile + "\"/></object>";
			File.WriteAllText(path, "<applicationServer><listen address=\"127.0.0.1\" port=\"" + port + "\"/><domain id=\"test\">" + domain + "</domain>" + body + "</applicationServer>");
			return path;
		}

		private static HttpStatusCode Get(string url, out string body)
		{
			string challenge;
			return Get(url, null, out body, out challenge);
		}

		private static HttpStatusCode Get(string url, string authorization, out string body, out string challenge)
		{
			var request = (HttpWebRequest)WebRequest.Create(url);
			if (authorization != null)
				request.Headers["Authorization"] = authorization;
			challenge = null;
			try
			{
				using (var response = (HttpWebResponse)request.GetResponse())
				using (var reader = new StreamReader(response.GetResponseStream()))
				{
					body = reader.ReadToEnd();
					return response.StatusCode;
				}
			}
			catch (WebException ex) when (ex.Response is HttpWebResponse response)
			{
				challenge = response.Headers["WWW-Authenticate"];
				using (response)
				using (var reader = new StreamReader(response.GetResponseStream()))
					body = reader.ReadToEnd();
				return response.StatusCode;
			}
		}

		[Fact]
		public void HostLoadsTheApplicationOfTheSettingsFileAndRoutesItsPathToIt()
		{
			int port;
			string path = WriteSettings(
				"<application id=\"echo\" type=\"" + typeof(EchoApplication).AssemblyQualifiedName + "\"><setting name=\"greeting\" value=\"hello\"/></application>", out port);
			var log = new StringWriter();
			var server = new HostedServer(ServerSettings.Load(path), new ConsoleMonitoring(log));
			try
			{
				server.Load();
				server.Start();

				string body;
				Assert.Equal(HttpStatusCode.OK, Get("http://127.0.0.1:" + port + "/Echo/a/b?x=1", out body));
				Assert.Equal("hello /Echo/a/b True", body);
				Assert.Contains("Application loaded: echo", log.ToString());
				Assert.Contains("Application started: echo", log.ToString());
			}
			finally
			{
				server.Stop();
				File.Delete(path);
			}
			Assert.Contains("Application unloaded: echo", log.ToString());
		}

		[Fact]
		public void UnknownPathsAndApplicationsThatFailGet404()
		{
			int port;
			string path = WriteSettings(
				"<application id=\"down\" type=\"" + typeof(NotStartingApplication).AssemblyQualifiedName + "\"/>" +
				"<application id=\"missing\" type=\"No.Such.Type, NoSuchAssembly\"/>" +
				"<application id=\"echo\" type=\"" + typeof(EchoApplication).AssemblyQualifiedName + "\"/>", out port);
			var log = new StringWriter();
			var server = new HostedServer(ServerSettings.Load(path), new ConsoleMonitoring(log));
			try
			{
				server.Load();
				server.Start();

				string body;
				Assert.Equal(HttpStatusCode.NotFound, Get("http://127.0.0.1:" + port + "/nothing/here", out body));
				Assert.Equal(HttpStatusCode.NotFound, Get("http://127.0.0.1:" + port + "/", out body));
				Assert.Equal(HttpStatusCode.NotFound, Get("http://127.0.0.1:" + port + "/down", out body));
				Assert.Equal(HttpStatusCode.NotFound, Get("http://127.0.0.1:" + port + "/missing", out body));
				Assert.Equal(HttpStatusCode.OK, Get("http://127.0.0.1:" + port + "/echo", out body));
				Assert.Contains("Application missing not loaded", log.ToString());
				Assert.Contains("Application down did not start", log.ToString());
			}
			finally
			{
				server.Stop();
				File.Delete(path);
			}
		}

		[Fact]
		public void DomainAuthenticationProviderChallengesCallersTheApplicationRefuses()
		{
			int port;
			string path = WriteSettings(
				"<application id=\"private\" type=\"" + typeof(PrivateApplication).AssemblyQualifiedName + "\"/>" +
				"<application id=\"echo\" type=\"" + typeof(EchoApplication).AssemblyQualifiedName + "\"/>", out port);
			var server = new HostedServer(ServerSettings.Load(path), new NullMonitoring());
			try
			{
				server.Load();
				server.Start();

				string body, challenge;
				Assert.Equal(HttpStatusCode.Unauthorized, Get("http://127.0.0.1:" + port + "/private", "Bearer bad", out body, out challenge));
				Assert.Equal("Bearer realm=\"127.0.0.1\"", challenge);
				Assert.Equal(HttpStatusCode.OK, Get("http://127.0.0.1:" + port + "/private", "Bearer good", out body, out challenge));
				Assert.Equal("private", body);
				Assert.Equal(HttpStatusCode.OK, Get("http://127.0.0.1:" + port + "/echo", null, out body, out challenge));
			}
			finally
			{
				server.Stop();
				File.Delete(path);
			}
		}

		/// <summary>Plays the PBX's manager interface for one connection: greets, then answers three blocks with success, keeping their lines.</summary>
		internal static Thread PlayPbx(TcpListener pbx, StringBuilder received)
		{
			var pbxThread = new Thread(() =>
			{
				using (TcpClient client = pbx.AcceptTcpClient())
				using (NetworkStream stream = client.GetStream())
				{
					var reader = new StreamReader(stream, Encoding.ASCII);
					byte[] greeting = Encoding.ASCII.GetBytes("Manager Interface\r\n");
					stream.Write(greeting, 0, greeting.Length);
					for (int block = 0; block < 3; block++)
					{
						string line;
						while ((line = reader.ReadLine()) != null && line.Length > 0)
							received.Append(line).Append('|');
						byte[] answer = Encoding.ASCII.GetBytes("Response: Success\r\n\r\n");
						stream.Write(answer, 0, answer.Length);
					}
				}
			});
			pbxThread.Start();
			return pbxThread;
		}

		[Fact]
		public void AsteriskAddOnsRecordingManagerLogsInAndSendsTheRecordingCommands()
		{
			int port;
			string path = WriteSettings("<addOn type=\"ZalriRex.Asterisk.AsteriskAddon, ZalriRex.Asterisk\"/>", out port);
			var server = new HostedServer(ServerSettings.Load(path), new NullMonitoring());
			var pbx = new TcpListener(IPAddress.Loopback, 0);
			pbx.Start();
			var received = new StringBuilder();
			Thread pbxThread = PlayPbx(pbx, received);
			try
			{
				server.Load();
				IApplicationServerTypeFactory factory = server.GetTypeFactory("RE.1");
				var manager = (IApplicationServerCustomObject)factory.CreateInstance(new object[]
				{
					"domain", "127.0.0.1", ((IPEndPoint)pbx.LocalEndpoint).Port.ToString(), "admin", "secret", 0,
					new[] { "Action: COMMAND", "Command: MixMonitor start {0} {1}{2}" }, new[] { "Action: COMMAND", "Command: MixMonitor stop {0}" },
				});

				Assert.Equal(true, manager.Invoke("StartRecording", new object[] { "SIP/7001-1", "rec/R17.wav", "rec/R17", "rec", "R17", 0, "wav" }));
				Assert.Equal(true, manager.Invoke("StopRecording", new object[] { "SIP/7001-1" }));
				pbxThread.Join(5000);
				Assert.Equal(
					"Action: Login|Username: admin|Secret: secret|" +
					"Action: COMMAND|Command: MixMonitor start SIP/7001-1 rec/R17.wav|" +
					"Action: COMMAND|Command: MixMonitor stop SIP/7001-1|", received.ToString());
			}
			finally
			{
				pbx.Stop();
				server.Stop();
				File.Delete(path);
			}
		}
	}
}
