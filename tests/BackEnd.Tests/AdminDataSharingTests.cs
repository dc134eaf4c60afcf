/*
 * Checks that the admin HTTP API and server parts share one admin data. The test places an
 * AdminAccess in the domain under "AdminAccess" and loads an ApiApplication in that domain, so the
 * API writes through the same AdminAccess. A pass key saved through AdminAccess and an agent
 * created over HTTP must both end up in one file, as a second AdminAccess reading that file shows.
 */
using Belnolia.Api;
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using Xunit;
using ZalriRex.Admin;
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Configuration;

namespace BackEnd.Tests
{
    /// <summary>The admin API and the server parts' AdminAccess work on one admin data, as the server joins them through the domain.</summary>
    public class AdminDataSharingTests : IDisposable
    {
        /// <summary>
        /// The bearer token "t" reads as user jane; any other token reads as nobody.
        /// </summary>
        class TokenProvider : IAuthenticationProvider
        {
            public IUserCredentials Authenticate(IHttpRequest request) { return null; }
            public int RequestAuthentication(IHttpRequest request) { return 401; }
            public string SignAuthentication(IUserCredentials user) { return "t"; }
            public string ReadIdentity(string token) { return token == "t" ? "jane" : null; }
        }

        readonly string file = Path.Combine(Path.GetTempPath(), "admin-shared-" + Guid.NewGuid().ToString("N") + ".json");

        public void Dispose()
        {
            if (File.Exists(file))
                File.Delete(file);
        }

        [Fact]
        public void WhatTheApiWritesAndThePasswordKeysStayOneData()
        {
            // The agent starts with the pass key "old" in the file.
            File.WriteAllText(file, "{\"Agent\":{\"A1\":{\"Id\":\"A1\",\"Account\":\"alice\",\"PassKey\":\"old\"}}}");
            var domain = new ApplicationDomain("acme");
            var adminAccess = new AdminAccess(new NameValueCollection { { "dataFile", file } });
            domain["AdminAccess"] = adminAccess;
            var application = new ApiApplication(domain, new HttpDomainSettings(domain) { AuthenticationProvider = new TokenProvider() });
            application.Load("admin", new HttpApplicationSettings("admin", domain));
            application.Start();
            using (var client = new HttpClient(application.Handler, false) { BaseAddress = new Uri("http://127.0.0.1/admin/") })
            {
                client.DefaultRequestHeaders.Add("Authorization", "Bearer t");
                // The pass key is changed through AdminAccess before the API writes. A later write
                // through the API must not drop that change.
                adminAccess.SaveAgentPassKey(adminAccess.GetAgentByAccount("alice"), "new", DateTime.MaxValue);

                var created = client.PostAsync("agents", new StringContent("{\"Description\":\"Agent 42\"}", Encoding.UTF8, "application/json")).Result;
                Assert.Equal(HttpStatusCode.Created, created.StatusCode);
                string id = Newtonsoft.Json.Linq.JObject.Parse(created.Content.ReadAsStringAsync().Result).Value<string>("Id");

                // The agent posted over HTTP is visible at once through the test's AdminAccess, so
                // both sides work on the same data.
                Assert.NotNull(adminAccess.GetAgent(id));
                // A new AdminAccess reads the file fresh, which shows that "new" was persisted
                // alongside the API's write.
                Assert.Equal("new", new AdminAccess(new NameValueCollection { { "dataFile", file } }).GetAgentByAccount("alice").PassKey);
            }
            application.Unload();
        }
    }
}
