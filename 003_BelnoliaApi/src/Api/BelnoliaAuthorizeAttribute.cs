using System.Net.Http.Headers;
using System.Web.Http;
using System.Web.Http.Controllers;

namespace Belnolia.Api
{
    /// <summary>
    /// Lets through the requests whose bearer token the hosting ApiApplication accepts, with User
    /// filled from it; the others get 401 with a Bearer challenge.
    /// </summary>
    public class BelnoliaAuthorizeAttribute : AuthorizeAttribute
    {
        public override void OnAuthorization(HttpActionContext actionContext)
        {
            object value;
            var application = actionContext.ControllerContext.Configuration.Properties.TryGetValue("ApiApplication", out value) ? value as ApiApplication : null;
            var principal = application == null ? null : application.Authenticate(actionContext.Request);
            if (principal != null)
                actionContext.RequestContext.Principal = principal;
            base.OnAuthorization(actionContext);
        }

        protected override void HandleUnauthorizedRequest(HttpActionContext actionContext)
        {
            base.HandleUnauthorizedRequest(actionContext);
            actionContext.Response.Headers.WwwAuthenticate.Add(new AuthenticationHeaderValue("Bearer"));
        }
    }
}
