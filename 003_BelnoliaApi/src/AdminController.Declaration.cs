using System;
using System.ComponentModel;
using System.Web.Http;
using Belnolia.Api.Admin;
using Belnolia.Api.Annotations;
using NSwag.Annotations;

namespace Belnolia.Api
{
    [Version(2016, 230)]
    [RoutePrefix("admin"), BelnoliaAuthorize]
    [Description("Admin API")]
    public partial class AdminController : ApiController, IApiInterface, IApiUriBuilder
    {}
}
