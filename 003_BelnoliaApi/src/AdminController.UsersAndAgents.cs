using System;
using System.Web.Http;
using System.ComponentModel;
using System.Net;
using Belnolia.Api.Admin;
using Belnolia.Api.Admin.Models;
using Belnolia.Api.Models;
using Belnolia.Api.Core;
using Belnolia.Api.Annotations;

namespace Belnolia.Api
{
    public partial class AdminController : ApiController, IApiInterface, IApiUriBuilder
    {



        /// <summary>Create or replaces a user</summary>
        /// <param name="userId">Unique identifier of the user</param>
        /// <param name="data">Data specifying the properties of the user to create or replace</param>
        /// <param name="transactionId">Related transaction</param>
        /// <returns>
        ///  - status 200: User replaced successfully
        ///  - status 202: Accepted for further processing
        ///  - status 201: User created successfully
        ///  - status 500: An unexpected error condition occured
        ///  - status 400: Invalid request
        ///  - status 401: Authentication required
        ///  - status 403: The server refuses to fulfill the request (rights)
        ///  - default: Operation result
        ///</returns>
        [Route("users/{userId}")]
        [Description("Create or replaces a user")]
        [SwaggerTag("Admin:Users")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(User ), Description="User replaced successfully")]
        [SwaggerResponse(HttpStatusCode.Accepted, typeof(User ), Description="Accepted for further processing")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(User ), Description="User created successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception ), Description="An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel ), Description="Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, typeof(void), Description="Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, typeof(void), Description="The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PutUserCreateOrReplace([Description("Unique identifier of the user")] String userId, [FromBody][Description("Data specifying the properties of the user to create or replace")] UserCreationData data, [Description("Related transaction")][DefaultValue(null)] String transactionId = null)
        {
            try {
                // Model binding errors are checked first, before the body is touched.
                if (!ModelState.IsValid) {
                    return BadRequest(ModelState);
                }
                // A missing body reaches this point as null. It gets a bare 500 with no model
                // error attached.
                if (data == null) {
                    return InternalServerError();
                }
                // A profile may be given by Uri alone. The id is then taken from the Uri so the
                // service always receives an Id. A profile that already has an Id is sent on
                // unchanged, even if it also has a Uri.
                if (data.Profile.HasValue) {
                    if ((data.Profile.Value.Id == null) && (data.Profile.Value.Uri != null)) {
                        // Identifier is replaced as a whole rather than edited in place. HasValue
                        // and Value suggest it is a nullable value type, so its fields cannot be
                        // set through the property.
                        data.Profile = new Identifier { Id = ExtractId(data.Profile.Value.Uri), Uri = data.Profile.Value.Uri };
                    }
                }
                
                // The admin API is acquired only after the body has passed validation.
                IAdminApi adminApi = GetAdminApi();
                bool exists = false;
                User result = null;

                try {
                    // The callback is given the existing user before the write, or null when there
                    // is none. It records whether the user existed, which later picks 200 rather
                    // than 201. It returns true, so the operation always goes ahead. Any check
                    // that should refuse a replace would go in this callback.
                    result = adminApi.CreateOrReplaceUser(User.Identity.Name, transactionId, userId, data, a => {
                        // This flag is the only thing that tells a replace from a create. The
                        // result object alone does not show which one happened.
                        exists = (a != null);
                        return true;
                    });
                }
                catch (ArgumentException ex) {
                    ModelState.AddModelError("User", ex);
                    return BadRequest(ModelState);
                }
                catch (UnauthorizedAccessException) {
                    return StatusCode(HttpStatusCode.Forbidden);
                }
                // Without a transaction the work is done before the call returns, so the reply can
                // say exactly what happened. With a transaction the change is only queued, so 202
                // is returned whether the user existed or not.
                if (transactionId == null) {
                    // synchronous
                    if (exists) {
                        return Ok(result);
                    }
                    // The route name must match the Name on the user read route, or the Location
                    // header cannot be built. The id comes from the result, not the path, so the
                    // header points at the id the service stored.
                    return CreatedAtRoute("AdminControllerGetUser", new { userId = result.Id }, result);
                }
                else {
                    // In transactional mode the result is sent back as it was returned when the
                    // change was queued. It may not show the final stored state.
                    return Content(HttpStatusCode.Accepted, result);
                }
            }
            finally {
                if (data != null) {
                      // The finally block runs on every exit, including the early returns for bad
                      // model state and the BadRequest and Forbidden paths. It calls
                      // RemoveModifiedProperties so that tracking of which properties were
                      // modified on this request object is cleared however the action ends. The
                      // null check is needed because the method is still entered when the body is
                      // missing.
                      Belnolia.Api.Admin.ApiHelper.RemoveModifiedProperties(data);
                }
            }

        }

        /// <summary>Creates a user</summary>
        /// <param name="data">Data specifying the properties of the user to create</param>
        /// <param name="transactionId">Related transaction</param>
        /// <returns>
        ///  - status 201: User created successfully
        ///  - status 202: Accepted for further processing
        ///  - status 500: An unexpected error condition occured
        ///  - status 400: Invalid request
        ///  - status 401: Authentication required
        ///  - status 403: The server refuses to fulfill the request (rights)
        ///  - default: Operation result
        ///</returns>
        [Route("users")]
        [Description("Creates a user")]
        [SwaggerTag("Admin:Users")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(User ), Description="User created successfully")]
        [SwaggerResponse(HttpStatusCode.Accepted, typeof(User ), Description="Accepted for further processing")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception ), Description="An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel ), Description="Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, typeof(void), Description="Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, typeof(void), Description="The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PutUserCreate([FromBody][Description("Data specifying the properties of the user to create")] UserCreationData data, [Description("Related transaction")][DefaultValue(null)] String transactionId = null)
        {
            // This route only forwards to PostUserCreate with the same arguments, so its behaviour
            // is whatever that method does.
            return PostUserCreate(data, transactionId);
        }

        /// <summary>Deletes a user</summary>
        /// <param name="userId">Unique identifier of the user</param>
        /// <param name="cascade">Specifies if related items are affected.</param>
        /// <param name="transactionId">Related transaction</param>
        /// <returns>
        ///  - status 204: User deleted successfully
        ///  - status 202: Accepted for further processing
        ///  - status 500: An unexpected error condition occured
        ///  - status 400: Invalid request
        ///  - status 401: Authentication required
        ///  - status 403: The server refuses to fulfill the request (rights)
        ///  - status 404: User not found
        ///  - default: Operation result
        ///</returns>
        [Route("users/{userId}")]
        [Description("Deletes a user")]
        [SwaggerTag("Admin:Users")]
        [SwaggerResponse(HttpStatusCode.NoContent, typeof(void), Description="User deleted successfully")]
        [SwaggerResponse(HttpStatusCode.Accepted, typeof(void), Description="Accepted for further processing")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception ), Description="An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel ), Description="Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, typeof(void), Description="Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, typeof(void), Description="The server refuses to fulfill the request (rights)")]
        [SwaggerResponse(HttpStatusCode.NotFound, typeof(void), Description="User not found")]
        public IHttpActionResult DeleteUser([Description("Unique identifier of the user")] String userId, [Description("Specifies if related items are affected.")][DefaultValue(false)] Boolean cascade = false, [Description("Related transaction")][DefaultValue(null)] String transactionId = null)
        {
            IAdminApi adminApi = GetAdminApi();
            bool result = false;
            try {
                // The callback returns true and does not look at the user, so the delete is never
                // vetoed here. Cascade is passed on as given, and what it covers is decided by the
                // service.
                result = adminApi.DeleteUser(User.Identity.Name, transactionId, userId, a => {
                    return true;
                }, cascade);
            }
            catch (ArgumentException ex) {
                ModelState.AddModelError("User", ex);
                return BadRequest(ModelState);
            }
            catch (UnauthorizedAccessException) {
                return StatusCode(HttpStatusCode.Forbidden);
            }
            // In synchronous mode a false result means there was nothing to delete, so 404 is
            // returned. In transactional mode the outcome is not known yet, so 202 is returned
            // even for an unknown user.
            if (transactionId == null) {
                //synchronous
                if (result) {
                    return StatusCode(HttpStatusCode.NoContent);
                }
                return NotFound();
            }
            else {
                return StatusCode(HttpStatusCode.Accepted);
            }
        }


        /// <summary>Gets the list of roles membership of a user</summary>
        /// <param name="userId">Unique identifier of the user</param>
        /// <param name="allowOutdated">Specifies if outdated value are accepted.</param>
        /// <returns>
        ///  - status 200: Operation completed successfully
        ///  - status 404: User not found
        ///  - status 500: An unexpected error condition occured
        ///  - status 401: Authentication required
        ///  - default: Operation result
        ///</returns>
        [Route("users/{userId}/roles")]
        [Description("Gets the list of roles membership of a user")]
        [SwaggerTag("Admin:Users")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Belnolia.Api.Models.List<UserRoleSummary> ), Description="Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, typeof(void), Description="User not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception ), Description="An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, typeof(void), Description="Authentication required")]
        public IHttpActionResult GetUserRolesList([Description("Unique identifier of the user")] String userId, [Description("Specifies if outdated value are accepted.")][DefaultValue(false)] Boolean allowOutdated = false)
        {
            IAdminApi adminApi = GetAdminApi();
            var result = adminApi.GetUserRolesList(User.Identity.Name, userId, allowOutdated);
            if (result == null) {
                return NotFound();
            }
            // The service result is copied into the API list model used in the documented response
            // type. Null means the user is unknown and gives 404, while an empty sequence gives
            // 200 with an empty list.
            return Ok(new List<UserRoleSummary>(result));
        }

        /// <summary>Gets details on user's membership of a role</summary>
        /// <param name="userId">Unique identifier of the user</param>
        /// <param name="roleId">Unique identifier of the role</param>
        /// <param name="allowOutdated">Specifies if outdated value are accepted.</param>
        /// <returns>
        ///  - status 200: Operation completed successfully
        ///  - status 404: User or role not found
        ///  - status 500: An unexpected error condition occured
        ///  - status 401: Authentication required
        ///  - default: Operation result
        ///</returns>
        [Route("users/{userId}/roles/{roleId}", Name="AdminControllerGetUserRole")]
        [Description("Gets details on user's membership of a role")]
        [SwaggerTag("Admin:Users")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(UserRole ), Description="Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, typeof(void), Description="User or role not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception ), Description="An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, typeof(void), Description="Authentication required")]
        public IHttpActionResult GetUserRole([Description("Unique identifier of the user")] String userId, [Description("Unique identifier of the role")] String roleId, [Description("Specifies if outdated value are accepted.")][DefaultValue(false)] Boolean allowOutdated = false)
        {
            IAdminApi adminApi = GetAdminApi();
            // Null here covers both an unknown user and a user who does not hold the role, so both
            // give the same 404.
            var result = adminApi.GetUserRole(User.Identity.Name, userId, roleId, allowOutdated);
            if (result == null) {
                return NotFound();
            }

            return Ok(result);
        }

        /// <summary>Create or update user's on user's membership oft a role</summary>
        /// <param name="userId">Unique identifier of the user</param>
        /// <param name="roleId">Unique identifier of the role</param>
        /// <param name="transactionId">Related transaction</param>
        /// <returns>
        ///  - status 200: Link between user and role updated successfully
        ///  - status 201: Link between user and role created successfully
        ///  - status 404: User or role not found
        ///  - status 400: Invalid request
        ///  - status 500: An unexpected error condition occured
        ///  - status 401: Authentication required
        ///  - status 403: The server refuses to fulfill the request (rights)
        ///  - default: Operation result
        ///</returns>
        [Route("users/{userId}/roles/{roleId}")]
        [Description("Create or update user's on user's membership oft a role")]
        [SwaggerTag("Admin:Users")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(UserRole ), Description="Link between user and role updated successfully")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(UserRole ), Description="Link between user and role created successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, typeof(void), Description="User or role not found")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel ), Description="Invalid request")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception ), Description="An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, typeof(void), Description="Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, typeof(void), Description="The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PostUserRoleCreateOrUpdate([Description("Unique identifier of the user")] String userId, [Description("Unique identifier of the role")] String roleId, [Description("Related transaction")][DefaultValue(null)] String transactionId = null)
        {
            IAdminApi adminApi = GetAdminApi();
            // This check comes after GetAdminApi. A bad request still acquires the admin API
            // before it is rejected.
            if (!ModelState.IsValid) {
                return BadRequest(ModelState);
            }
            UserRole result = null;
            try {
                // There is no body. The link is fully described by the two path ids and the
                // transaction.
                result = adminApi.CreateUserRole(User.Identity.Name, transactionId, userId, roleId);
            }
            catch (ArgumentException ex) {
                ModelState.AddModelError("User", ex);
                return BadRequest(ModelState);
            }
            catch (UnauthorizedAccessException) {
                return StatusCode(HttpStatusCode.Forbidden);
            }
            // A null result is read as the user or role not being found.
            if(result == null) {
                return NotFound();
            }

            // The route name must match the Name on the role membership read route. The Location
            // header is built from the path ids as the caller sent them.
            return CreatedAtRoute("AdminControllerGetUserRole", new { userId = userId, roleId = roleId }, result);
        }

        /// <summary>Create or replace user's on user's membership of a role</summary>
        /// <param name="userId">Unique identifier of the user</param>
        /// <param name="roleId">Unique identifier of the role</param>
        /// <param name="transactionId">Related transaction</param>
        /// <returns>
        ///  - status 200: Link between user and role replaced successfully
        ///  - status 201: Link between user and role created successfully
        ///  - status 404: User or role not found
        ///  - status 400: Invalid request
        ///  - status 500: An unexpected error condition occured
        ///  - status 401: Authentication required
        ///  - status 403: The server refuses to fulfill the request (rights)
        ///  - default: Operation result
        ///</returns>
        [Route("users/{userId}/roles/{roleId}")]
        [Description("Create or replace user's on user's membership of a role")]
        [SwaggerTag("Admin:Users")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(UserRole ), Description="Link between user and role replaced successfully")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(UserRole ), Description="Link between user and role created successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, typeof(void), Description="User or role not found")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel ), Description="Invalid request")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception ), Description="An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, typeof(void), Description="Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, typeof(void), Description="The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PutUserRoleCreateOrReplace([Description("Unique identifier of the user")] String userId, [Description("Unique identifier of the role")] String roleId, [Description("Related transaction")][DefaultValue(null)] String transactionId = null)
        {
            // PUT shares its whole behaviour with POST, including status codes and error mapping.
            // A change to one also changes the other.
            return PostUserRoleCreateOrUpdate(userId, roleId, transactionId);
        }

        /// <summary>Remove user's on user's membership of a role</summary>
        /// <param name="userId">Unique identifier of the user</param>
        /// <param name="roleId">Unique identifier of the role</param>
        /// <param name="transactionId">Related transaction</param>
        /// <returns>
        ///  - status 204: Link between user and role removed successfully
        ///  - status 404: User or role not found
        ///  - status 400: Invalid request
        ///  - status 500: An unexpected error condition occured
        ///  - status 401: Authentication required
        ///  - status 403: The server refuses to fulfill the request (rights)
        ///  - default: Operation result
        ///</returns>
        [Route("users/{userId}/roles/{roleId}")]
        [Description("Remove user's on user's membership of a role")]
        [SwaggerTag("Admin:Users")]
        [SwaggerResponse(HttpStatusCode.NoContent, typeof(void), Description="Link between user and role removed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, typeof(void), Description="User or role not found")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel ), Description="Invalid request")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception ), Description="An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, typeof(void), Description="Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, typeof(void), Description="The server refuses to fulfill the request (rights)")]
        public IHttpActionResult DeleteUserRole([Description("Unique identifier of the user")] String userId, [Description("Unique identifier of the role")] String roleId, [Description("Related transaction")][DefaultValue(null)] String transactionId = null)
        {
            IAdminApi adminApi = GetAdminApi();
            bool exists = false;
            bool result = false;

            try {
                // Only the boolean result decides the reply. The callback returns true, so the
                // removal always goes ahead.
                result = adminApi.DeleteUserRole(User.Identity.Name, transactionId, userId, roleId, a => {
                    exists = (a != null);
                    return true;
                });
            }
            catch (ArgumentException ex) {
                ModelState.AddModelError("User", ex);
                return BadRequest(ModelState);
            }
            catch (UnauthorizedAccessException) {
                return StatusCode(HttpStatusCode.Forbidden);
            }
            // The transaction id does not change the reply here. A false result gives 404 even
            // when a transaction id is sent.
            if (result) {
                return StatusCode(HttpStatusCode.NoContent);
            }

            return NotFound();
        }
  



        /// <summary>Gets a list of agents</summary>
        /// <param name="fromMarker">Starting item (allowing pagination)</param>
        /// <param name="allowOutdated">Specifies if outdated value are accepted.</param>
        /// <returns>
        ///  - status 200: Operation completed successfully
        ///  - status 500: An unexpected error condition occured
        ///  - status 401: Authentication required
        ///  - default: Operation result
        ///</returns>
        [Route("agents")]
        [Description("Gets a list of agents")]
        [SwaggerTag("Admin:Agents")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Belnolia.Api.Models.List<AgentSummary> ), Description="Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception ), Description="An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, typeof(void), Description="Authentication required")]
        public IHttpActionResult GetAgentsList([Description("Starting item (allowing pagination)")][DefaultValue(null)] String fromMarker = null, [Description("Specifies if outdated value are accepted.")][DefaultValue(false)] Boolean allowOutdated = false)
        {
            IAdminApi adminApi = GetAdminApi();
            // Only allowOutdated is passed to the service, so the list is fetched the same way
            // whatever marker is supplied.
            var result = adminApi.GetAgentsList(User.Identity.Name,  allowOutdated);
            // Null from the service gives 404. An empty list gives 200 with no items.
            if (result == null) {
                return NotFound();
            }
            return Ok(new List<AgentSummary>(result));
        }

        /// <summary>Gets detailed information about an agent</summary>
        /// <param name="agentId">Unique identifier of the agent</param>
        /// <param name="allowOutdated">Specifies if outdated value are accepted.</param>
        /// <returns>
        ///  - status 200: Operation completed successfully
        ///  - status 404: Agent not found
        ///  - status 500: An unexpected error condition occured
        ///  - status 401: Authentication required
        ///  - default: Operation result
        ///</returns>
        [Route("agents/{agentId}", Name="AdminControllerGetAgent")]
        [Description("Gets detailed information about an agent")]
        [SwaggerTag("Admin:Agents")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Agent ), Description="Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, typeof(void), Description="Agent not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception ), Description="An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, typeof(void), Description="Authentication required")]
        public IHttpActionResult GetAgent([Description("Unique identifier of the agent")] String agentId, [Description("Specifies if outdated value are accepted.")][DefaultValue(false)] Boolean allowOutdated = false)
        {
            IAdminApi adminApi = GetAdminApi();
            // allowOutdated is passed through so the service may answer from data that is not
            // fully up to date.
            var result = adminApi.GetAgent(User.Identity.Name, agentId,  allowOutdated);
            if (result == null) {
                return NotFound();
            }

            return Ok(result);
        }

        /// <summary>Updates an agent</summary>
        /// <param name="agentId">Unique identifier of the agent</param>
        /// <param name="data">Data specifying the properties to update</param>
        /// <param name="transactionId">Related transaction</param>
        /// <returns>
        ///  - status 200: Agent updated successfully
        ///  - status 404: Agent not found
        ///  - status 500: An unexpected error condition occured
        ///  - status 400: Invalid request
        ///  - status 401: Authentication required
        ///  - status 403: The server refuses to fulfill the request (rights)
        ///  - default: Operation result
        ///</returns>
        [Route("agents/{agentId}")]
        [Description("Updates an agent")]
        [SwaggerTag("Admin:Agents")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Agent ), Description="Agent updated successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, typeof(void), Description="Agent not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception ), Description="An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel ), Description="Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, typeof(void), Description="Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, typeof(void), Description="The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PostAgentUpdate([Description("Unique identifier of the agent")] String agentId, [FromBody][Description("Data specifying the properties to update")] AgentData data, [Description("Related transaction")][DefaultValue(null)] String transactionId = null)
        {
            try {
                if (!ModelState.IsValid) {
                    return BadRequest(ModelState);
                }
                if (data == null) {
                    return InternalServerError();
                }
                // A user link given by Uri alone has its id taken from the Uri, as for the user
                // profile.
                if (data.User.HasValue) {
                    if ((data.User.Value.Id == null) && (data.User.Value.Uri != null)) {
                        data.User = new Identifier { Id = ExtractId(data.User.Value.Uri), Uri = data.User.Value.Uri };
                    }
                }

                IAdminApi adminApi = GetAdminApi();
                bool exists = false;
                Agent result;

                try {
                    // The callback sees the current agent, or null when there is none. Returning
                    // true lets the update go ahead, and the recorded flag is what decides between
                    // 200 and 404.
                    result = adminApi.UpdateAgent(User.Identity.Name, transactionId, agentId, data, a => {
                        exists = (a != null);
                        return true;
                    });
                }
                catch (ArgumentException ex) {
                    // Service argument errors here are recorded under the "Agent" key, not "User".
                    ModelState.AddModelError("Agent", ex);
                    return BadRequest(ModelState);
                }
                catch (UnauthorizedAccessException) {
                    return StatusCode(HttpStatusCode.Forbidden);
                }

                // Unlike user create-or-replace, this update never creates. A missing agent gives
                // 404, and the reply does not depend on the transaction id.
                if (exists) {
                    return Ok(result);
                }
                return NotFound();
            }
            finally {
                if (data != null) {
                      // Modified-property tracking on the agent data is cleared on every exit, as
                      // for user data.
                      Belnolia.Api.Admin.ApiHelper.RemoveModifiedProperties(data);
                }
            }

        }

        /// <summary>Creates an agent. An agent can only be created related to its user.</summary>
        /// <param name="data">Data specifying the properties of the agent to create</param>
        /// <param name="transactionId">Related transaction</param>
        /// <returns>
        ///  - status 201: Agent created successfully
        ///  - status 500: An unexpected error condition occured
        ///  - status 400: Invalid request
        ///  - status 401: Authentication required
        ///  - status 403: The server refuses to fulfill the request (rights)
        ///  - default: Operation result
        ///</returns>
        [Route("agents")]
        [Description("Creates an agent. An agent can only be created related to its user.")]
        [SwaggerTag("Admin:Agents")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(Agent ), Description="Agent created successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception ), Description="An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel ), Description="Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, typeof(void), Description="Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, typeof(void), Description="The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PostAgentCreate([FromBody][Description("Data specifying the properties of the agent to create")] AgentCreationData data, [Description("Related transaction")][DefaultValue(null)] String transactionId = null)
        {
            try {
                if (!ModelState.IsValid) {
                    return BadRequest(ModelState);
                }
                if (data == null) {
                    return InternalServerError();
                }

                IAdminApi adminApi = GetAdminApi();
                // Here User is read directly rather than through HasValue, because an agent can
                // only be created for a user. The id is taken from the Uri when only the Uri is
                // given.
                if ((data.User.Id == null) && (data.User.Uri != null)) {
                    data.User = new Identifier { Id = ExtractId(data.User.Uri), Uri = data.User.Uri };
                }

                Agent result = null;

                try {
                    // No existence callback is passed, because this call only creates.
                    result = adminApi.CreateAgent(User.Identity.Name, transactionId, data);
                }
                catch (ArgumentException ex) {
                    ModelState.AddModelError("Agent", ex);
                    return BadRequest(ModelState);
                }
                catch (UnauthorizedAccessException) {
                    return StatusCode(HttpStatusCode.Forbidden);
                }

                // The Location header uses the id from the created agent. The route name must
                // match the Name on the agent read route.
                return CreatedAtRoute("AdminControllerGetAgent", new { agentId = result.Id }, result);
            }
            finally {
                if (data != null) {
                      Belnolia.Api.Admin.ApiHelper.RemoveModifiedProperties(data);
                }
            }
        }


    }
}
