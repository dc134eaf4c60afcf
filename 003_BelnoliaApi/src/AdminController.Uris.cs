/*
 * Builds absolute links to admin resources (planning special days, phones, address book entries,
 * user roles, role users and roles) for responses of the AdminController. Each method reads the
 * route prefix from the controller's RoutePrefixAttribute by reflection and resolves a
 * root-relative path against the current request's URI.
 */
using System;
using System.Configuration.Install;
using System.Reflection;
using System.Web.Http;
using Belnolia.Api;
using Belnolia.Api.Annotations;
using Belnolia.Api.Core;
using Belnolia.Api.Models;
using Belnolia.Api.Admin;

namespace Belnolia.Api
{
    public partial class AdminController : ApiController, IApiInterface, IApiUriBuilder
    {
        [SwaggerIgnore]
        public Uri BuildPlanningSpecialDayUri(string planningId, string planningSpecialDay)
        {
            return new Uri(Request.RequestUri, "/" + GetType().GetCustomAttribute<RoutePrefixAttribute>().Prefix + "/plannings/" + planningId + "/specialdays/" + planningSpecialDay);
        }

        [SwaggerIgnore]
        public Uri BuildPhoneUri(string phoneId)
        {
            return new Uri(Request.RequestUri, "/" + this.GetType().GetCustomAttribute<RoutePrefixAttribute>().Prefix + "/phones/" + phoneId);
        }

        [SwaggerIgnore]
        public Uri BuildAddressBookEntryUri(string addressbookid, string entryId)
        {
            return new Uri(Request.RequestUri, "/" + this.GetType().GetCustomAttribute<RoutePrefixAttribute>().Prefix + "/addressbooks/" + addressbookid + "/entries/" + entryId);
        }

        [SwaggerIgnore]
        public Uri BuildUserRoleUri(string userId, string roleId)
        {
            return new Uri(Request.RequestUri, "/" + this.GetType().GetCustomAttribute<RoutePrefixAttribute>().Prefix + "/users/" + userId + "/roles/" + roleId);
        }

        [SwaggerIgnore]
        public Uri BuildRoleUserUri(string userId, string roleId)
        {
            // The parameters come in the order userId, roleId, but the path puts the role first:
            // ("u1", "r2") gives /prefix/roles/r2/users/u1.
            return new Uri(Request.RequestUri, "/" + this.GetType().GetCustomAttribute<RoutePrefixAttribute>().Prefix + "/roles/" + roleId + "/users/" + userId);
        }

        [SwaggerIgnore]
        public Uri BuildRoleUri(string roleId)
        {
            return new Uri(Request.RequestUri, "/" + this.GetType().GetCustomAttribute<RoutePrefixAttribute>().Prefix + "/roles/" + roleId);
        }
    }
}
