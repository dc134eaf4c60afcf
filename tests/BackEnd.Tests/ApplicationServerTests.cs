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

	public class ApplicationServerTests
	{
		private static int FreePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		private static string WriteSettings(string body, out int port)
		{
			port = FreePort();
			string path = Path.Combine(Path.GetTempPath(), "appserver-" + Guid.NewGuid().ToString("N") + ".xml");
			File.WriteAllText(path, "<applicationServer><listen address=\"127.0.0.1\" port=\"" + port + "\"/><domain id=\"test\"/>" + body + "</applicationServer>");
			return path;
		}

		private static HttpStatusCode Get(string url, out string body)
		{
			var request = (HttpWebRequest)WebRequest.Create(url);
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
		public void AsteriskAddOnsRecordingManagerLogsInAndSendsTheRecordingCommands()
		{
			int port;
			string path = WriteSettings("<addOn type=\"ZalriRex.Asterisk.AsteriskAddon, ZalriRex.Asterisk\"/>", out port);
			var server = new HostedServer(ServerSettings.Load(path), new NullMonitoring());
			var pbx = new TcpListener(IPAddress.Loopback, 0);
			pbx.Start();
			var received = new StringBuilder();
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
