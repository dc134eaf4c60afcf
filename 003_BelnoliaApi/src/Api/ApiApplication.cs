using Belnolia.Api.Admin;
using Belnolia.Api.Admin.Data;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Claims;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Dispatcher;
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Configuration;

namespace Belnolia.Api
{
    /// <summary>
    /// The application that hosts the Web API inside the application server. Its requests go through
    /// VersionDecodingMiddleware, then to Web API 2's HttpServer, whose attribute routes start at the
    /// server root: the application's id is the controllers' route prefix ("admin"), so every route
    /// and every link the controllers build lies under its path. The admin API works over the domain's
    /// admin data (AdminAccess), or else over the data file named by the setting AdminDataFile.
    /// </summary>
    public class ApiApplication : BaseApplication
    {
        public const string AdminDataFileSetting = "AdminDataFile";
        public const string DomainClaimType = "http://www.belnolia.net/api/claims/domain";
        private const string CredentialsProperty = "ZalriRex.ApplicationServer.IUserCredentials";

        public ApiApplication()
        {
        }

        public ApiApplication(IDomain domain, HttpDomainSettings domainSettings) : base(domain, domainSettings)
        {
        }

        public ApiManager ApiManager { get; private set; }
        public HttpConfiguration Configuration { get; private set; }

        /// <summary>The whole pipeline (middleware, then Web API) as a message handler.</summary>
        public HttpMessageHandler Handler { get; private set; }

        public override bool Start()
        {
            var adminAccess = Domain == null ? null : Domain["AdminAccess"] as ZalriRex.Admin.AdminAccess;
            ApiManager = new ApiManager(adminAccess != null ? new AdminApi(adminAccess.Store) : new AdminApi(Settings[AdminDataFileSetting]));

            var configuration = new HttpConfiguration();
            configuration.Properties["ApiApplication"] = this;
            configuration.MapHttpAttributeRoutes();
            configuration.Formatters.JsonFormatter.SerializerSettings.ContractResolver = ApiHelper.ContractResolver;
            configuration.Services.Replace(typeof(IHttpControllerActivator), new ControllerActivator(this, configuration.Services.GetHttpControllerActivator()));
            configuration.EnsureInitialized();
            Configuration = configuration;

            var version = typeof(AdminController).GetCustomAttribute<VersionAttribute>();
            Handler = new MiddlewareHandler(new HttpServer(configuration), version == null ? null : version.Version);
            return true;
        }

        public override bool Unload()
        {
            if (Handler != null)
                Handler.Dispose();
            Handler = null;
            return true;
        }

        public override void ProcessRequest(IHttpRequest request)
        {
            var message = new HttpRequestMessage(new HttpMethod(request.Verb), request.Url);
            if (request.WaitForCompletion(30000) && request.RawData != null)
                message.Content = new ByteArrayContent(request.RawData);
            foreach (HttpHeader header in request.Headers)
                if (!message.Headers.TryAddWithoutValidation(header.Name, header.Value) && message.Content != null)
                    message.Content.Headers.TryAddWithoutValidation(header.Name, header.Value);
            IAuthenticationProvider provider = DomainSettings == null ? null : DomainSettings.AuthenticationProvider;
            if (provider != null)
                message.Properties[CredentialsProperty] = provider.Authenticate(request);

            using (var invoker = new HttpMessageInvoker(Handler, false))
            using (HttpResponseMessage response = invoker.SendAsync(message, System.Threading.CancellationToken.None).Result)
            {
                request.Response.StatusCode = (int)response.StatusCode;
                var headers = response.Content == null ? response.Headers : response.Headers.Concat(response.Content.Headers);
                foreach (var header in headers)
                    request.Response.Headers.Set(new HttpHeader(header.Key, String.Join(", ", header.Value)));
                if (response.Content != null)
                {
                    byte[] body = response.Content.ReadAsByteArrayAsync().Result;
                    request.Response.GetResponseStream().Write(body, 0, body.Length);
                }
            }
        }

        /// <summary>
        /// The caller of a request, with the domain claim: as the domain's authentication provider
        /// identified it when the request came through the server, else as the provider reads the
        /// request's bearer token; null when there is no provider or it accepts no token.
        /// </summary>
        public ClaimsPrincipal Authenticate(HttpRequestMessage request)
        {
            IAuthenticationProvider provider = DomainSettings == null ? null : DomainSettings.AuthenticationProvider;
            if (provider == null)
                return null;
            string name = null;
            object credentials;
            if (request.Properties.TryGetValue(CredentialsProperty, out credentials))
                name = credentials == null ? null : ((IUserCredentials)credentials).UserId;
            else
            {
                AuthenticationHeaderValue authorization = request.Headers.Authorization;
                if (authorization != null && String.Equals(authorization.Scheme, "Bearer", StringComparison.OrdinalIgnoreCase) && !String.IsNullOrEmpty(authorization.Parameter))
                {
                    try
                    {
                        name = provider.ReadIdentity(authorization.Parameter);
                    }
                    catch (Exception)
                    {
                        name = null;
                    }
                }
            }
            if (name == null)
                return null;
            var identity = new ClaimsIdentity("Bearer");
            identity.AddClaim(new Claim(ClaimTypes.Name, name));
            if (Domain != null && Domain.DomainId != null)
                identity.AddClaim(new Claim(DomainClaimType, Domain.DomainId));
            return new ClaimsPrincipal(identity);
        }

        /// <summary>Hands the application to the controllers that ask for it (BelnoliaApiController).</summary>
        private class ControllerActivator : IHttpControllerActivator
        {
            private readonly ApiApplication application;
            private readonly IHttpControllerActivator inner;

            public ControllerActivator(ApiApplication application, IHttpControllerActivator inner)
            {
                this.application = application;
                this.inner = inner;
            }

            public IHttpController Create(HttpRequestMessage request, HttpControllerDescriptor controllerDescriptor, Type controllerType)
            {
                IHttpController controller = inner.Create(request, controllerDescriptor, controllerType);
                var apiController = controller as BelnoliaApiController;
                if (apiController != null)
                    apiController.BelnoliaApplication = application;
                return controller;
            }
        }
    }

    /// <summary>The APIs the application offers to its controllers.</summary>
    public class ApiManager
    {
        public ApiManager(IAdminApi adminApi)
        {
            AdminApi = adminApi;
        }

        public IAdminApi AdminApi { get; private set; }
    }
}
