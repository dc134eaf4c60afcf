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
            definition.Settings[ApiApplication.AdminDataFileSetting] = file;
            application.Load("admin", definition);
            application.Start();
            this.application = application;
            client = new HttpClient(application.Handler, false) { BaseAddress = new Uri("http://127.0.0.1/admin/") };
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
            return text.Length == 0 ? null : JToken.Parse(text);
        }

        string Create(string path, object body)
        {
            var response = Send("POST", path, body);
            Assert.Equal(HttpStatusCode.Created, response.StatusCode);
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
            var created = Send("POST", group, new { Description = "first" });
            Assert.Equal(HttpStatusCode.Created, created.StatusCode);
            var id = (string)Json(created)["Id"];
            Assert.EndsWith("/admin/" + group + "/" + id, created.Headers.Location.AbsolutePath);

            Assert.Equal("first", (string)Json(Send("GET", group + "/" + id))["Description"]);
            Assert.Equal(HttpStatusCode.OK, Send("POST", group + "/" + id, new { Description = "second" }).StatusCode);
            Assert.Equal("second", (string)Json(Send("GET", group + "/" + id))["Description"]);
            Assert.Equal(HttpStatusCode.OK, Send("PUT", group + "/" + id, new { Description = "third" }).StatusCode);
            Assert.Equal(HttpStatusCode.Created, Send("PUT", group + "/other-" + id, new { Description = "fourth" }).StatusCode);
            Assert.Equal(new[] { id, "other-" + id }.OrderBy(s => s, StringComparer.Ordinal), Json(Send("GET", group)).Select(s => (string)s["Id"]).OrderBy(s => s, StringComparer.Ordinal));

            Assert.Equal(HttpStatusCode.NoContent, Send("DELETE", group + "/" + id).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, Send("GET", group + "/" + id).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, Send("DELETE", group + "/" + id).StatusCode);
        }

        [Fact]
        public void WithoutATokenTheAnswerIs401()
        {
            client.DefaultRequestHeaders.Authorization = null;
            var response = Send("GET", "agents");
            Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
            Assert.Equal("Bearer", response.Headers.WwwAuthenticate.Single().Scheme);

            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "forged");
            Assert.Equal(HttpStatusCode.Unauthorized, Send("GET", "agents").StatusCode);
        }
    }
}
