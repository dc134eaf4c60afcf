/*
 * Exposes admin HTTP endpoints that update, create or replace, and remove the link between a team
 * and a queue, as another part of the partial AdminController; this part also declares the class's
 * ApiController base and the IApiUriBuilder interface. Each action gets the admin API from
 * GetAdminApi, passes the caller's User.Identity.Name and the optional transactionId, and maps
 * results to statuses: null or false becomes 404, ArgumentException becomes 400 with a model error
 * under "Team", and UnauthorizedAccessException becomes 403. None of these actions calls
 * RemoveModifiedProperties on its body.
 */
using System;
using System.Web.Http;
using System.ComponentModel;
using Swag = NSwag.Annotations;
using System.Collections;
using System.Net;
using System.Security.Claims;
using Belnolia.Api.Annotations;
using Belnolia.Api.Core;
using Belnolia.Api.Admin.Models;
using Belnolia.Api.Models;

namespace Belnolia.Api
{
    public partial class AdminController : ApiController, Belnolia.Api.Admin.IApiUriBuilder
    {
        /// <summary>
        /// Updates the link between the team and queue named in the URL; any non-null result gives
        /// 200, so this action has no 201 path.
        /// </summary>
        [Route("teams/{teamId}/queues/{queueId}")]
        [Description("Update a team-queue crosspoint")]
        [SwaggerTag("Admin:Teams")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(TeamQueue), Description = "Link between team and queue updated successfully")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(TeamQueue), Description = "Link between team and queue created successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Queue or team not found")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PostTeamQueueUpdate([Description("Unique identifier of the team")] string teamId, [Description("Unique identifier of the queue")] string queueId, [FromBody, Description("Data specifying the properties to update")] TeamQueueData data, [Description("Related transaction")] string transactionId = null)
        {
            // The admin API is fetched before validation, so it is obtained even for requests
            // rejected with 400 or 500.
            var api = GetAdminApi();
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // A null body that got past the ModelState check is answered with a bare 500 status.
            if (data == null)
            {
                return InternalServerError();
            }

            TeamQueue item = null;
            try
            {
                // The predicate x => true is passed unconditionally; only whether the returned
                // item is null decides between 404 and 200.
                item = api.UpdateTeamQueue(User.Identity.Name, transactionId, teamId, queueId, data, x => true);
            }
            catch (ArgumentException error)
            {
                // The ArgumentException is attached to ModelState under the key "Team", and the
                // client receives 400 with that state.
                this.ModelState.AddModelError("Team", error);
                return BadRequest(this.ModelState);
            }
            catch (UnauthorizedAccessException)
            {
                return StatusCode(HttpStatusCode.Forbidden);
            }

            if (item == null)
            {
                return NotFound();
            }

            return Ok(item);
        }


        /// <summary>
        /// Creates or replaces the link for the team and queue named in the URL; the callback flag
        /// tells the two outcomes apart.
        /// </summary>
        [Route("teams/{teamId}/queues/{queueId}")]
        [Description("Create or replace a team-queue crosspoint")]
        [SwaggerTag("Admin:Teams")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(TeamQueue), Description = "Link between team and queue replaced successfully")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(TeamQueue), Description = "Link between team and queue created successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Queue or team not found")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PutTeamQueueCreateOrReplace([Description("Unique identifier of the team")] string teamId, [Description("Unique identifier of the queue")] string queueId, [FromBody, Description("Data specifying the properties to update")] TeamQueueCreationData data, [Description("Related transaction")] string transactionId = null)
        {
            var api = GetAdminApi();
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            if (data == null)
            {
                return InternalServerError();
            }

            bool exists = false;

            TeamQueue item = null;
            try
            {
                // exists becomes true only if the API invokes the callback with a non-null value;
                // if it is never called, the flag stays false.
                item = api.CreateOrReplaceTeamQueue(User.Identity.Name, transactionId, teamId, queueId, data, a => { exists = a != null; return true; });
            }
            catch (ArgumentException error)
            {
                this.ModelState.AddModelError("Team", error);
                return BadRequest(this.ModelState);
            }
            catch (UnauthorizedAccessException)
            {
                return StatusCode(HttpStatusCode.Forbidden);
            }

            // A null item is checked before the flag and gives 404 whatever exists holds.
            if (item == null)
            {
                return NotFound();
            }

            // With a non-null item, exists true gives 200 and false gives 201.
            if (exists)
            {
                return Ok(item);
            }

            // Builds the Location header from the route named AdminControllerGetTeamQueue, filling
            // its template by name with teamId and queueId from the URL rather than from the
            // returned item.
            return CreatedAtRoute("AdminControllerGetTeamQueue", new { teamId, queueId }, item);
        }


        /// <summary>
        /// Removes the link between a team and a queue; the action takes no body, so there is no
        /// ModelState or null-body check.
        /// </summary>
        [Route("teams/{teamId}/queues/{queueId}")]
        [Description("Remove a team-queue crosspoint")]
        [SwaggerTag("Admin:Teams")]
        [SwaggerResponse(HttpStatusCode.NoContent, Description = "Link between team and queue removed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Queue or team not found")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult DeleteTeamQueueCreateOrReplace([Description("Unique identifier of the team")] string teamId, [Description("Unique identifier of the queue")] string queueId, [Description("Related transaction")] string transactionId = null)
        {
            var api = GetAdminApi();

            bool exists = false;

            bool x = false;
            try
            {
                // Only the boolean result of DeleteTeamQueue picks the status: true gives 204 No
                // Content and false gives 404.
                x = api.DeleteTeamQueue(User.Identity.Name, transactionId, teamId, queueId, a => { exists = a != null; return true; });
            }
            catch (ArgumentException error)
            {
                this.ModelState.AddModelError("Team", error);
                return BadRequest(this.ModelState);
            }
            catch (UnauthorizedAccessException)
            {
                return StatusCode(HttpStatusCode.Forbidden);
            }

            if (x)
            {
                return StatusCode(HttpStatusCode.NoContent);
            }

            return NotFound();
        }




    }
}
