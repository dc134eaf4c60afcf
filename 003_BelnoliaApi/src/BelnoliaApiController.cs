/*
 * Base Web API controller that gives derived controllers an ApiApplication instance; its
 * constructor does no setup of its own.
 */
using System.Net.Http;
using System.Web.Http;
using System.Security.Claims;
using System.Web;
using System.Net.Http.Headers;

namespace Belnolia.Api
{
    public class BelnoliaApiController : ApiController
    {
        #region BelnoliaApplication Properties
        /// <summary>
        /// Only code in this assembly can assign it, so it stays null until that code sets it.
        /// </summary>
        public global::Belnolia.Api.ApiApplication BelnoliaApplication { get; internal set; }
        #endregion

        #region Constructor
        public BelnoliaApiController()
        {
        }
        #endregion
    }
}
