/*
 * Serves the admin HTTP endpoints for campaigns, roles and role membership. Each action turns one
 * request into one call on the object returned by GetAdminApi and maps the outcome to a status
 * code. Every call passes User.Identity.Name as the acting user, and the write calls also pass the
 * optional transactionId. Write actions follow one pattern: reject an invalid ModelState or a null
 * body, call the API, turn ArgumentException into 400 with a model error and
 * UnauthorizedAccessException into 403, and hand the body to ApiHelper.RemoveModifiedProperties in
 * a finally block. Create-or-replace actions learn through a callback whether the target existed,
 * so they can pick 200 or 201, and reads answer 404 when the API returns null.
 */
using System;
using System.Net.Http;
using System.Web.Http;
using Belnolia.Api.Admin;
using System.Collections.Generic;
using Belnolia.Api.Models;
using System.ComponentModel;
using Belnolia.Api.Annotations;
using System.Net;

namespace Belnolia.Api
{
    public partial class AdminController : ApiController, IApiInterface, IApiUriBuilder
    {
        /// <summary>
        /// Creates a campaign
        /// </summary>
        /// <param name="data">Data specifying the properties of the campaign to create</param>
        /// <param name="transactionId">Related transaction</param>
        [Route("campaigns")]
        [SwaggerTag("Admin:Campaigns")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(Belnolia.Api.Admin.Models.Campaign), Description = "Campaign created successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(Belnolia.Api.Core.InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        [Description("Creates a campaign")]
        public IHttpActionResult PostCampaignCreate([FromBody]
                                                    [Description("Data specifying the properties of the campaign to create")]
                                                    Belnolia.Api.Admin.Models.CampaignCreationData data,
                                                    [DefaultValue(null)]
                                                    [Description("Related transaction")]
                                                    string transactionId = null)
        {
            // The outer try exists so that the finally block runs on every exit path: the early
            // 400 and 500 returns, the caught exceptions, the 201 return and any exception that
            // escapes the API call.
            try
            {
                // Web API fills ModelState by binding and validating the body before the action
                // runs. Checking it first keeps an invalid body away from the API and sends the
                // binding errors back to the client as a 400.
                if (!ModelState.IsValid)
                    return BadRequest(ModelState);
                // A body that bound to null raises no ModelState error, so it is caught here. In
                // that case the action answers 500 with no body, not 400.
                if (data == null)
                    return InternalServerError();

                // The API object is fetched only after both input checks, so a rejected request
                // never reaches it.
                var api = GetAdminApi();
                // Declared outside the inner try so that it is still in scope for the
                // CreatedAtRoute call after the exception handlers.
                Belnolia.Api.Admin.Models.Campaign result = null;
                // The inner try limits exception mapping to the API call alone. Anything thrown
                // earlier in the action is not turned into 400 or 403.
                try
                {
                    // The authenticated name is passed as the acting user. transactionId is null
                    // when the client sent none, because of the parameter default.
                    result = api.CreateCampaign(User.Identity.Name, transactionId, data);
                }
                catch (ArgumentException ex)
                {
                    // The exception is stored under the key "Campaign", so the 400 body shows it
                    // as a model error of that key. ArgumentNullException and
                    // ArgumentOutOfRangeException derive from ArgumentException and land here too.
                    ModelState.AddModelError("Campaign", ex);
                    // This return still passes through the finally block below, so the body is
                    // cleaned up even when the request fails.
                    return BadRequest(ModelState);
                }
                catch (UnauthorizedAccessException)
                {
                    // Matches the documented 403 for missing rights. Exception types other than
                    // these two are not caught and leave the action unhandled.
                    return StatusCode(HttpStatusCode.Forbidden);
                }

                // Answers 201 with the created campaign as the body. The Location header comes
                // from the route named AdminControllerGetCampaign, with campaignId filled from
                // result.Id, so the id comes from what the API returned and not from the request.
                return CreatedAtRoute("AdminControllerGetCampaign", new { campaignId = result.Id }, result);
            }
            finally
            {
                // The null check is needed because the null-body return above also exits through
                // this block. In C# the finally runs after the return value has been built, so the
                // response object already exists when this cleanup happens.
                if (data != null)
                    Belnolia.Api.Admin.ApiHelper.RemoveModifiedProperties(data);
            }
        }

        /// <summary>
        /// Create or replaces a campaign
        /// </summary>
        /// <param name="campaignId">Unique identifier of the campaign</param>
        /// <param name="data">Data specifying the properties of the campaign to create or replace</param>
        /// <param name="transactionId">Related transaction</param>
        [Route("campaigns/{campaignId}")]
        [SwaggerTag("Admin:Campaigns")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Belnolia.Api.Admin.Models.Campaign), Description = "Campaign replaced successfully")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(Belnolia.Api.Admin.Models.Campaign), Description = "Campaign created successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(Belnolia.Api.Core.InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        [Description("Create or replaces a campaign")]
        public IHttpActionResult PutCampaignCreateOrReplace([Description("Unique identifier of the campaign")]
                                                            string campaignId,
                                                            [FromBody]
                                                            [Description("Data specifying the properties of the campaign to create or replace")]
                                                            Belnolia.Api.Admin.Models.CampaignCreationData data,
                                                            [DefaultValue(null)]
                                                            [Description("Related transaction")]
                                                            string transactionId = null)
        {
            // Same try/finally shape as the create action, so the body reaches
            // RemoveModifiedProperties on every exit.
            try
            {
                // Binding or validation errors stop the request before it reaches the API, and the
                // response is 400 with those errors.
                if (!ModelState.IsValid)
                    return BadRequest(ModelState);
                // A null body passes the ModelState check and is answered with 500, as in the
                // create action.
                if (data == null)
                    return InternalServerError();
                // Set only from inside the callback passed to CreateOrReplaceCampaign. If that
                // callback is never invoked, the flag stays false and the action reports a
                // creation.
                bool exists = false;
                // Fetched after validation so rejected requests never touch the API.
                var api = GetAdminApi();
                // Kept outside the inner try so the status selection after the handlers can read
                // it.
                Belnolia.Api.Admin.Models.Campaign result = null;
                // Only the API call is wrapped, so only its exceptions are mapped to 400 or 403.
                try
                {
                    // The lambda records whether its argument is non-null and always returns true.
                    // The action reads exists afterwards to choose the status. For example, a
                    // non-null argument sets exists to true, and the reply is 200 with the
                    // replaced campaign; a null argument or no call leaves it false, and the reply
                    // is 201.
                    result = api.CreateOrReplaceCampaign(User.Identity.Name, transactionId, campaignId, data,
                        o => { exists = o != null; return true; });
                }
                catch (ArgumentException ex)
                {
                    // Errors from the API are reported under the "Campaign" key, the same as in
                    // the create action.
                    ModelState.AddModelError("Campaign", ex);
                    // The finally block still runs after this return.
                    return BadRequest(ModelState);
                }
                catch (UnauthorizedAccessException)
                {
                    // Mapped to 403, in line with the other write actions.
                    return StatusCode(HttpStatusCode.Forbidden);
                }

                // When exists is true, the reply is 200 with the result in the body and no
                // Location header.
                if (exists)
                    return Ok(result);
                // The Location uses result.Id, not the campaignId from the URL. If the API returns
                // a different id, the header follows the API's value.
                return CreatedAtRoute("AdminControllerGetCampaign", new { campaignId = result.Id }, result);
            }
            finally
            {
                // Runs on every exit once data is non-null, including when an exception escapes
                // the API call.
                if (data != null)
                    Belnolia.Api.Admin.ApiHelper.RemoveModifiedProperties(data);
            }
        }

        /// <summary>
        /// Creates a campaign
        /// </summary>
        /// <param name="data">Data specifying the properties of the campaign to create</param>
        /// <param name="transactionId">Related transaction</param>
        [Route("campaigns")]
        [SwaggerTag("Admin:Campaigns")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(Belnolia.Api.Admin.Models.Campaign), Description = "Campaign created successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(Belnolia.Api.Core.InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        [Description("Creates a campaign")]
        public IHttpActionResult PutCampaignCreate([FromBody]
                                                   [Description("Data specifying the properties of the campaign to create")] Belnolia.Api.Admin.Models.CampaignCreationData data,
                                                   [DefaultValue(null)][Description("Related transaction")]string transactionId = null)
        {
            // A PUT on the collection route behaves exactly like the POST. It shares the
            // validation, exception mapping, finally cleanup and 201 response of
            // PostCampaignCreate, and it works on this controller's same ModelState.
            return PostCampaignCreate(data, transactionId);
        }

        /// <summary>
        /// Deletes a campaign
        /// </summary>
        /// <param name="campaignId">Unique identifier of the campaign</param>
        /// <param name="cascade">Specifies if related items are affected.</param>
        /// <param name="transactionId">Related transaction</param>
        [Route("campaigns/{campaignId}")]
        [SwaggerTag("Admin:Campaigns")]
        [SwaggerResponse(HttpStatusCode.NoContent, Description = "Campaign deleted successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(Belnolia.Api.Core.InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Campaign not found")]
        [Description("Deletes a campaign")]
        public IHttpActionResult DeleteCampaign([Description("Unique identifier of the campaign")]
                                                string campaignId,
                                                [DefaultValue(false)]
                                                [Description("Specifies if related items are affected.")]
                                                bool cascade = false,
                                                [DefaultValue(null)]
                                                [Description("Related transaction")]
                                                string transactionId = null)
        {
            // A delete carries no body, so there is no ModelState check and no finally cleanup,
            // and the API object is fetched straight away.
            var api = GetAdminApi();
            // Stays false on the exception paths, but those paths return before it is read.
            bool result = false;
            // Only the delete call is wrapped, so only its ArgumentException and
            // UnauthorizedAccessException are mapped.
            try
            {
                // The callback returns true for any argument. cascade is passed on unchanged and
                // is false when the query omits it. The boolean returned here alone decides
                // between 204 and 404.
                result = api.DeleteCampaign(User.Identity.Name, transactionId, campaignId, o => true, cascade);
            }
            catch (ArgumentException ex)
            {
                // Reported under the "Campaign" key, the same key the campaign write actions use.
                ModelState.AddModelError("Campaign", ex);
                // With no finally block here, this return leaves the action at once.
                return BadRequest(ModelState);
            }

            catch (UnauthorizedAccessException)
            {
                // Mapped to 403, as in the write actions.
                return StatusCode(HttpStatusCode.Forbidden);
            }

            // true gives 204 with no body. false is taken to mean the campaign was not found and
            // gives 404.
            if (result)
                return StatusCode(HttpStatusCode.NoContent);
            else
                return NotFound();
        }

        /// <summary>
        /// Gets a list of roles
        /// </summary>
        /// <param name="fromMarker">Starting item (allowing pagination)</param>
        /// <param name="allowOutdated">Specifies if outdated value are accepted.</param>
        [Route("roles")]
        [SwaggerTag("Admin:Roles")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Belnolia.Api.Models.List<Belnolia.Api.Admin.Models.RoleSummary>), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [Description("Gets a list of roles")]
        public IHttpActionResult GetRolesList([DefaultValue(null)]
                                              [Description("Starting item (allowing pagination)")]
                                              string fromMarker = null,
                                              [DefaultValue(false)]
                                              [Description("Specifies if outdated value are accepted.")]
                                              bool allowOutdated = false)
        {
            // allowOutdated defaults to false and is passed through as is. Reads have no exception
            // mapping, so an exception from the API leaves the action unhandled.
            var data = GetAdminApi().GetRolesList(User.Identity.Name, allowOutdated);
            // Only a null result counts as not found. A non-null empty sequence still gives 200
            // with an empty wrapper.
            if (data == null)
                return NotFound();

            // The sequence is wrapped in Belnolia.Api.Models.List of RoleSummary, the type the 200
            // response attribute documents.
            return Ok(new Belnolia.Api.Models.List<Belnolia.Api.Admin.Models.RoleSummary>(data));
        }

        /// <summary>
        /// Gets detailed information about a role
        /// </summary>
        /// <param name="roleId">Unique identifier of the role</param>
        /// <param name="allowOutdated">Specifies if outdated value are accepted.</param>
        [Route("roles/{roleId}", Name = "AdminControllerGetRole")]
        [SwaggerTag("Admin:Roles")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Belnolia.Api.Admin.Models.Role), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Role not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [Description("Gets detailed information about a role")]
        public IHttpActionResult GetRole([Description("Unique identifier of the role")]
                                         string roleId,
                                         [DefaultValue(false)]
                                         [Description("Specifies if outdated value are accepted.")]
                                         bool allowOutdated = false)
        {
            // roleId comes from the route template. The API result is returned as is, with no
            // wrapping.
            var data = GetAdminApi().GetRole(User.Identity.Name, roleId, allowOutdated);
            // null is the only value that maps to 404 here.
            if (data == null)
                return NotFound();

            // Returns the role exactly as the API produced it.
            return Ok(data);
        }

        /// <summary>
        /// Updates a role
        /// </summary>
        /// <param name="roleId">Unique identifier of the role</param>
        /// <param name="data">Data specifying the properties to update</param>
        /// <param name="transactionId">Related transaction</param>
        [Route("roles/{roleId}")]
        [SwaggerTag("Admin:Roles")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Belnolia.Api.Admin.Models.Role), Description = "Role updated successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Role not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(Belnolia.Api.Core.InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        [Description("Updates a role")]
        public IHttpActionResult PostRoleUpdate([Description("Unique identifier of the role")]
                                               string roleId,
                                               [FromBody]
                                               [Description("Data specifying the properties to update")]
                                               Belnolia.Api.Admin.Models.RoleData data,
                                               [DefaultValue(null)]
                                               [Description("Related transaction")]
                                               string transactionId = null)
        {
            // The try/finally makes the body reach RemoveModifiedProperties on every exit,
            // including the 404 path.
            try
            {
                // Binding errors in the update body produce 400 before any API call.
                if (!ModelState.IsValid)
                    return BadRequest(ModelState);
                // A null update body gives 500, as in the other write actions.
                if (data == null)
                    return InternalServerError();
                // Set only by the callback given to UpdateRole. Here it decides between 200 and
                // 404, not between 200 and 201.
                bool exists = false;
                // Fetched only after the body passes both checks.
                var api = GetAdminApi();
                // Kept in scope past the handlers, but it is returned only when exists is true.
                Belnolia.Api.Admin.Models.Role result = null;
                // Only UpdateRole is wrapped, so only its exceptions are mapped.
                try
                {
                    // Uses the same recording lambda as the create-or-replace actions: a non-null
                    // argument marks the role as existing, and the lambda always returns true.
                    result = api.UpdateRole(User.Identity.Name, transactionId, roleId, data,
                            o => { exists = o != null; return true; });
                }
                catch (ArgumentException ex)
                {
                    // Errors are stored under the "Role" key, so role endpoints report their
                    // problems under a different key from the campaign endpoints.
                    ModelState.AddModelError("Role", ex);
                    return BadRequest(ModelState);
                }
                catch (UnauthorizedAccessException)
                {
                    // Mapped to 403, as documented for missing rights.
                    return StatusCode(HttpStatusCode.Forbidden);
                }
                // Only an update whose callback saw a non-null role answers 200 with the updated
                // role.
                if (exists)
                    return Ok(result);

                // Reached whenever exists stayed false, even if result was assigned. For example,
                // a callback invoked with null leaves exists false, and the client gets 404 with
                // no body.
                return NotFound();
            }
            finally
            {
                // Cleanup runs after the 200, 404, 400 and 403 returns alike.
                if (data != null)
                    Belnolia.Api.Admin.ApiHelper.RemoveModifiedProperties(data);
            }
        }

        /// <summary>
        /// Creates a role
        /// </summary>
        /// <param name="data">Data specifying the properties of the role to create</param>
        /// <param name="transactionId">Related transaction</param>
        [Route("roles")]
        [SwaggerTag("Admin:Roles")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(Belnolia.Api.Admin.Models.Role), Description = "Role created successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(Belnolia.Api.Core.InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        [Description("Creates a role")]
        public IHttpActionResult PostRoleCreate([FromBody]
                                             [Description("Data specifying the properties of the role to create")]
                                             Belnolia.Api.Admin.Models.RoleCreationData data,
                                             [DefaultValue(null)]
                                             [Description("Related transaction")]
                                             string transactionId = null)
        {
            // Same try/finally pattern as the campaign create action.
            try
            {
                // An invalid creation body is answered with 400 and never reaches CreateRole.
                if (!ModelState.IsValid)
                    return BadRequest(ModelState);
                // A null creation body gives 500.
                if (data == null)
                    return InternalServerError();

                // The API object is obtained only after the input checks pass.
                var api = GetAdminApi();
                // Declared before the inner try so the 201 response can use it.
                Belnolia.Api.Admin.Models.Role result = null;
                // Exception mapping covers only the CreateRole call.
                try
                {
                    // The acting user, the optional transaction and the body are passed to the
                    // API. The new role's id comes back in result.
                    result = api.CreateRole(User.Identity.Name, transactionId, data);
                }
                catch (ArgumentException ex)
                {
                    // Added under the "Role" key so the 400 body attributes the error to the role.
                    ModelState.AddModelError("Role", ex);
                    return BadRequest(ModelState);
                }
                catch (UnauthorizedAccessException)
                {
                    // Mapped to 403.
                    return StatusCode(HttpStatusCode.Forbidden);
                }

                // The Location header is built from the route named AdminControllerGetRole,
                // declared on GetRole in this class, with roleId taken from result.Id.
                return CreatedAtRoute("AdminControllerGetRole", new { roleId = result.Id }, result);
            }
            finally
            {
                // The null check covers the early null-body return, which also passes through
                // here.
                if (data != null)
                    Belnolia.Api.Admin.ApiHelper.RemoveModifiedProperties(data);
            }
        }

        /// <summary>
        /// Create or replaces a role
        /// </summary>
        /// <param name="roleId">Unique identifier of the role</param>
        /// <param name="data">Data specifying the properties of the role to create or replace</param>
        /// <param name="transactionId">Related transaction</param>
        [Route("roles/{roleId}")]
        [SwaggerTag("Admin:Roles")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Belnolia.Api.Admin.Models.Role), Description = "Role replaced successfully")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(Belnolia.Api.Admin.Models.Role), Description = "Role created successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(Belnolia.Api.Core.InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        [Description("Create or replaces a role")]
        public IHttpActionResult PutRoleCreateOrReplace([Description("Unique identifier of the role")]
                                                    string roleId,
                                                    [FromBody]
                                                    [Description("Data specifying the properties of the role to create or replace")]
                                                    Belnolia.Api.Admin.Models.RoleCreationData data,
                                                    [DefaultValue(null)]
                                                    [Description("Related transaction")]
                                                    string transactionId = null)
        {
            // Same try/finally pattern as the campaign create-or-replace action.
            try
            {
                // Invalid bodies are answered with 400 before any API work.
                if (!ModelState.IsValid)
                    return BadRequest(ModelState);
                // A null body gives 500.
                if (data == null)
                    return InternalServerError();
                // Flipped only by the callback below. false, including the case where the callback
                // never runs, leads to a 201 response.
                bool exists = false;
                // Fetched only after validation.
                var api = GetAdminApi();
                // Needed after the handlers for both the 200 and 201 responses.
                Belnolia.Api.Admin.Models.Role result = null;
                // Only CreateOrReplaceRole is wrapped.
                try
                {
                    // Passes the route's roleId together with the body. The lambda stores whether
                    // its argument is non-null and returns true.
                    result = api.CreateOrReplaceRole(User.Identity.Name, transactionId, roleId, data,
                            o => { exists = o != null; return true; });
                }
                catch (ArgumentException ex)
                {
                    // Errors go under the "Role" key.
                    ModelState.AddModelError("Role", ex);
                    return BadRequest(ModelState);
                }
                catch (UnauthorizedAccessException)
                {
                    // Mapped to 403.
                    return StatusCode(HttpStatusCode.Forbidden);
                }

                // When the callback saw an existing role, the reply is 200 with the result and no
                // Location header.
                if (exists)
                    return Ok(result);
                // Otherwise the reply is 201, and the Location is built from result.Id through the
                // AdminControllerGetRole route, not from the URL's roleId.
                return CreatedAtRoute("AdminControllerGetRole", new { roleId = result.Id }, result);
            }
            finally
            {
                // Runs on every exit once data is non-null.
                if (data != null)
                    Belnolia.Api.Admin.ApiHelper.RemoveModifiedProperties(data);
            }
        }

        /// <summary>
        /// Creates a role
        /// </summary>
        /// <param name="data">Data specifying the properties of the role to create</param>
        /// <param name="transactionId">Related transaction</param>
        [Route("roles")]
        [SwaggerTag("Admin:Roles")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(Belnolia.Api.Admin.Models.Role), Description = "Role created successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(Belnolia.Api.Core.InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        [Description("Creates a role")]
        public IHttpActionResult PutRoleCreate([FromBody]
                                              [Description("Data specifying the properties of the role to create")]
                                              Belnolia.Api.Admin.Models.RoleCreationData data,
                                              [DefaultValue(null)]
                                             [Description("Related transaction")]
                                              string transactionId = null)
        {
            // A PUT on the roles collection delegates entirely to PostRoleCreate, inheriting its
            // validation, exception mapping, cleanup and 201 response.
            return PostRoleCreate(data, transactionId);
        }

        /// <summary>
        /// Deletes a role
        /// </summary>
        /// <param name="roleId">Unique identifier of the role</param>
        /// <param name="cascade">Specifies if related items are affected.</param>
        /// <param name="transactionId">Related transaction</param>
        [Route("roles/{roleId}")]
        [SwaggerTag("Admin:Roles")]
        [SwaggerResponse(HttpStatusCode.NoContent, Description = "Role deleted successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(Belnolia.Api.Core.InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Role not found")]
        [Description("Deletes a role")]
        public IHttpActionResult DeleteRole([Description("Unique identifier of the role")]
                                               string roleId,
                                               [DefaultValue(false)]
                                               [Description("Specifies if related items are affected.")]
                                               bool cascade = false,
                                               [DefaultValue(null)]
                                               [Description("Related transaction")]
                                               string transactionId = null)
        {
            // No body, so there is neither a ModelState check nor a finally cleanup.
            var api = GetAdminApi();
            // Read only when the delete call returns normally.
            bool result = false;
            // Only DeleteRole is wrapped for exception mapping.
            try
            {
                // The callback accepts any argument, and cascade is passed on unchanged; it
                // defaults to false when the query omits it.
                result = api.DeleteRole(User.Identity.Name, transactionId, roleId, o => true, cascade);
            }
            catch (ArgumentException ex)
            {
                // Reported under the "Role" key.
                ModelState.AddModelError("Role", ex);
                return BadRequest(ModelState);
            }

            catch (UnauthorizedAccessException)
            {
                // Mapped to 403.
                return StatusCode(HttpStatusCode.Forbidden);
            }

            // true gives 204 with no body. false is reported as a missing role with 404.
            if (result)
                return StatusCode(HttpStatusCode.NoContent);
            else
                return NotFound();
        }

        /// <summary>
        /// Gets the list of users members of a role
        /// </summary>
        /// <param name="roleId">Unique identifier of the role</param>
        /// <param name="allowOutdated">Specifies if outdated value are accepted.</param>
        [Route("roles/{roleId}/users")]
        [SwaggerTag("Admin:Roles")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Belnolia.Api.Models.List<Belnolia.Api.Admin.Models.RoleUserSummary>), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Role not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [Description("Gets the list of users members of a role")]
        public IHttpActionResult GetRoleUsersList([Description("Unique identifier of the role")]
                                                  string roleId,
                                                  [DefaultValue(false)]
                                                  [Description("Specifies if outdated value are accepted.")]
                                                  bool allowOutdated = false)
        {
            // allowOutdated is passed through. A null result is read as an unknown role.
            var data = GetAdminApi().GetRoleUsersList(User.Identity.Name, roleId, allowOutdated);
            // An unknown role gives 404, while a role with no members gives 200 with an empty
            // list, as long as the API returns a non-null empty sequence.
            if (data == null)
                return NotFound();
            // Wrapped in Belnolia.Api.Models.List of RoleUserSummary to match the documented
            // response type.
            return Ok(new Belnolia.Api.Models.List<Belnolia.Api.Admin.Models.RoleUserSummary>(data));
        }

        /// <summary>
        /// Gets details on user's membership of a role
        /// </summary>
        /// <param name="roleId">Unique identifier of the role</param>
        /// <param name="userId">Unique identifier of the user</param>
        /// <param name="allowOutdated">Specifies if outdated value are accepted.</param>
        [Route("roles/{roleId}/users/{userId}", Name = "AdminControllerGetRoleUser")]
        [SwaggerTag("Admin:Roles")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Belnolia.Api.Admin.Models.RoleUser), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "User or role not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [Description("Gets details on user's membership of a role")]
        public IHttpActionResult GetRoleUser([Description("Unique identifier of the role")]
                                             string roleId,
                                             [Description("Unique identifier of the user")]
                                             string userId,
                                             [DefaultValue(false)]
                                             [Description("Specifies if outdated value are accepted.")]
                                             bool allowOutdated = false)
        {
            // Both ids come from the route template. A null result gives the single 404 that the
            // attribute describes as user or role not found, so the client cannot tell which one
            // was missing.
            var data = GetAdminApi().GetRoleUser(User.Identity.Name, roleId, userId, allowOutdated);
            if (data == null)
                return NotFound();

            // The membership details are returned as the API produced them.
            return Ok(data);
        }

        /// <summary>
        /// Create or update user's membership of a role
        /// </summary>
        /// <param name="roleId">Unique identifier of the role</param>
        /// <param name="userId">Unique identifier of the user</param>
        /// <param name="transactionId">Related transaction</param>
        [Route("roles/{roleId}/users/{userId}")]
        [SwaggerTag("Admin:Roles")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Belnolia.Api.Admin.Models.RoleUser), Description = "Link between role and user updated successfully")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(Belnolia.Api.Admin.Models.RoleUser), Description = "Link between role and user created successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "User or role not found")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(Belnolia.Api.Core.InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        [Description("Create or update user's membership of a role")]
        public IHttpActionResult PostRoleUserCreateOrUpdate([Description("Unique identifier of the role")]
                                                            string roleId,
                                                            [Description("Unique identifier of the user")]
                                                            string userId,
                                                            [DefaultValue(null)]
                                                            [Description("Related transaction")]
                                                            string transactionId = null)
        {
            // Unlike the actions that carry a body, this one fetches the API object before the
            // ModelState check. With no body, ModelState reflects only route and query binding.
            var api = GetAdminApi();
            // A binding failure on the route or query values is answered with 400.
            if (!ModelState.IsValid)
                return BadRequest(ModelState);
            // Stays null if CreateRoleUser returns null, which the check after the handlers turns
            // into 404.
            Belnolia.Api.Admin.Models.RoleUser result = null;

            // Only the API call is wrapped, so only its exceptions are mapped to 400 or 403.
            try
            {
                // No body is read: the membership is identified by roleId and userId alone, plus
                // the optional transaction.
                result = api.CreateRoleUser(User.Identity.Name, transactionId, roleId, userId);
            }
            catch (ArgumentException ex)
            {
                // Errors are stored under the "Role" key, even though they may concern the user.
                ModelState.AddModelError("Role", ex);
                return BadRequest(ModelState);
            }
            catch (UnauthorizedAccessException)
            {
                // Mapped to 403.
                return StatusCode(HttpStatusCode.Forbidden);
            }

            // A null result is read as the role or the user being missing and answers 404.
            if (result == null)
                return NotFound();
            // Any non-null result yields 201, because the action has no branch that answers 200.
            // The Location is built from the request's roleId and userId through the route named
            // AdminControllerGetRoleUser, not from fields of the result.
            return CreatedAtRoute("AdminControllerGetRoleUser", new { roleId = roleId, userId = userId }, result);
        }
    }
}
