using Belnolia.Api.Admin;
using Belnolia.Api.Admin.Models;
using Belnolia.Api.Annotations;
using Belnolia.Api.Core;
using System;
using System.ComponentModel;
using System.Net;
using System.Net.Http;
using System.Web.Http;

namespace Belnolia.Api
{
    /// <summary>
    /// Provides Admin API methods
    /// </summary>
    public partial class AdminController : ApiController, IApiInterface, IApiUriBuilder
    {
        #region Queues

        /// <summary>
        /// Updates a queue
        /// </summary>
        /// <param name="queueId">Unique identifier of the queue</param>
        /// <param name="data">Data specifying the properties to update</param>
        /// <param name="transactionId">Related transaction</param>
        /// <returns>
        /// OK Queue updated successfully
        /// NotFound Queue not found
        /// InternalServerError An unexpected error condition occured
        /// BadRequest Invalid request
        /// Unauthorized Authentication required
        /// Forbidden The server refuses to fulfill the request (rights)
        /// </returns>
        [Route("queues/{queueId}")]
        [Description("Updates a queue")]
        [SwaggerTag("Admin:Queues")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Queue), Description = "Queue updated successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Queue not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PostQueueUpdate([Description("Unique identifier of the queue")] string queueId, [FromBody][Description("Data specifying the properties to update")] QueueData data, [DefaultValue(null)][Description("Related transaction")] string transactionId = null)
        {
            // Declared outside the try so the callback closure can set it and the result check
            // after the call can read it.
            bool exists = false;
            try
            {
                if (!ModelState.IsValid) return BadRequest(ModelState);
                // A missing body reaches here as null after model validation passes; it is
                // reported as a server error rather than BadRequest.
                if (data == null) return InternalServerError();
                IAdminApi adminApi = GetAdminApi();
                Queue item;
                try
                {
                    // The callback is handed the current queue (null when absent); recording
                    // whether it was non-null is the only way this method distinguishes "updated"
                    // from "not found", since the returned item alone is not checked. Returning
                    // true lets the update proceed in both cases.
                    item = adminApi.UpdateQueue(User.Identity.Name, transactionId, queueId, data, (a) => { exists = a != null; return true; });
                }
                catch (ArgumentException exc)
                {
                    // Argument errors from the admin layer are folded into the model state under
                    // the "Queue" key so the client receives the same BadRequest shape as a
                    // validation failure.
                    ModelState.AddModelError("Queue", exc);
                    return BadRequest(ModelState);
                }
                catch (System.UnauthorizedAccessException)
                {
                    // Missing rights surface as UnauthorizedAccessException and map to 403;
                    // authentication failures (401) are handled before this action runs.
                    return StatusCode(HttpStatusCode.Forbidden);
                }
                // Existence comes from the callback, not from item, so a non-null item is still
                // answered with NotFound when the callback saw no existing queue.
                if (exists) return Ok(item);
                else return NotFound();
            }
            finally
            {
                // Runs on every exit path, including the early BadRequest and InternalServerError
                // returns and any exception that escapes, so the modified-property tracking on
                // data is always reset after the request.
                if (data != null) ApiHelper.RemoveModifiedProperties(data);
            }
        }

        /// <summary>
        /// Creates a queue
        /// </summary>
        /// <param name="data">Data specifying the properties of the queue to create</param>
        /// <param name="transactionId">Related transaction</param>
        /// <returns>
        /// Created Queue created successfully
        /// InternalServerError An unexpected error condition occured
        /// BadRequest Invalid request
        /// Unauthorized Authentication required
        /// Forbidden The server refuses to fulfill the request (rights)
        /// </returns>
        [Route("queues")]
        [Description("Creates a queue")]
        [SwaggerTag("Admin:Queues")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(Queue), Description = "Queue created successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PostQueueCreate([FromBody][Description("Data specifying the properties of the queue to create")] QueueCreationData data, [DefaultValue(null)][Description("Related transaction")] string transactionId = null)
        {
            try
            {
                if (!ModelState.IsValid) return BadRequest(ModelState);
                if (data == null) return InternalServerError();
                IAdminApi adminApi = GetAdminApi();
                Queue item;
                try
                {
                    item = adminApi.CreateQueue(User.Identity.Name, transactionId, data);
                }
                catch (ArgumentException exc)
                {
                    ModelState.AddModelError("Queue", exc);
                    return BadRequest(ModelState);
                }
                catch (System.UnauthorizedAccessException)
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }
                // The Location header is built from the route named "AdminControllerGetQueue"
                // using the id assigned by CreateQueue, so that route name must stay registered on
                // the queue GET action.
                return CreatedAtRoute("AdminControllerGetQueue", new { queueId = item.Id }, item);
            }
            finally
            {
                // Same cleanup as in the update action; it runs whether creation succeeded, failed
                // validation or threw.
                if (data != null) ApiHelper.RemoveModifiedProperties(data);
            }
        }

        /// <summary>
        /// Creates or replaces a queue
        /// </summary>
        /// <param name="queueId">Unique identifier of the queue</param>
        /// <param name="data">Data specifying the properties of the queue to create or replace</param>
        /// <param name="transactionId">Related transaction</param>
        /// <returns>
        /// OK Queue replaced successfully
        /// Created Queue created successfully
        /// InternalServerError An unexpected error condition occured
        /// BadRequest Invalid request
        /// Unauthorized Authentication required
        /// Forbidden The server refuses to fulfill the request (rights)
        /// </returns>
        [Route("queues/{queueId}")]
        [Description("Create or replaces a queue")]
        [SwaggerTag("Admin:Queues")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Queue), Description = "Queue replaced successfully")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(Queue), Description = "Queue created successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PutQueueCreateOrReplace([Description("Unique identifier of the queue")] string queueId, [FromBody][Description("Data specifying the properties of the queue to create or replace")] QueueCreationData data, [DefaultValue(null)][Description("Related transaction")] string transactionId = null)
        {
            bool exists = false;
            try
            {
                if (!ModelState.IsValid) return BadRequest(ModelState);
                if (data == null) return InternalServerError();
                IAdminApi adminApi = GetAdminApi();
                Queue item;
                try
                {
                    // The callback sees the queue that already exists under queueId, or null;
                    // exists then selects 200 (replaced) versus 201 (created) below.
                    item = adminApi.CreateOrReplaceQueue(User.Identity.Name, transactionId, queueId, data, (a) => { exists = a != null; return true; });
                }
                catch (ArgumentException exc)
                {
                    ModelState.AddModelError("Queue", exc);
                    return BadRequest(ModelState);
                }
                catch (System.UnauthorizedAccessException)
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }
                // Replacing an existing queue returns 200 with the body; otherwise a new queue was
                // created and 201 points at its GET route using the id from the returned item.
                if (exists) return Ok(item);
                else return CreatedAtRoute("AdminControllerGetQueue", new { queueId = item.Id }, item);
            }
            finally
            {
                // Resets modified-property tracking on data on every exit path, as in the other
                // write actions.
                if (data != null) ApiHelper.RemoveModifiedProperties(data);
            }
        }

        /// <summary>
        /// Creates a queue
        /// </summary>
        /// <param name="data">Data specifying the properties of the queue to create</param>
        /// <param name="transactionId">Related transaction</param>
        /// <returns>
        /// Created Queue created successfully
        /// InternalServerError An unexpected error condition occured
        /// BadRequest Invalid request
        /// Unauthorized Authentication required
        /// Forbidden The server refuses to fulfill the request (rights)
        /// </returns>
        [Route("queues")]
        [Description("Creates a queue")]
        [SwaggerTag("Admin:Queues")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(Queue), Description = "Queue created successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PutQueueCreate([FromBody][Description("Data specifying the properties of the queue to create")] QueueCreationData data, [DefaultValue(null)][Description("Related transaction")] string transactionId = null) => PostQueueCreate(data, transactionId);

        /// <summary>
        /// Deletes a queue
        /// </summary>
        /// <param name="queueId">Unique identifier of the queue</param>
        /// <param name="cascade">Specifies if related items are affected.</param>
        /// <param name="transactionId">Related transaction</param>
        /// <returns>
        /// NoContent Queue deleted successfully
        /// NotFound Queue not found
        /// </returns>
        [Route("queues/{queueId}")]
        [Description("Deletes a queue")]
        [SwaggerTag("Admin:Queues")]
        [SwaggerResponse(HttpStatusCode.NoContent, Description = "Queue deleted successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Queue not found")]
        public IHttpActionResult DeleteQueue([Description("Unique identifier of the queue")] string queueId, [DefaultValue(false)][Description("Specifies if related items are affected.")] bool cascade = false, [DefaultValue(null)][Description("Related transaction")] string transactionId = null)
        {
            // Delete has no model or body checks, so the API is obtained before the try and only
            // argument and rights errors are translated.
            IAdminApi adminApi = GetAdminApi();
            bool exists = false;
            try
            {
                // The callback accepts any current state; the boolean result of DeleteQueue alone
                // decides between 204 and 404. cascade is passed through unchanged and defaults to
                // false.
                exists = adminApi.DeleteQueue(User.Identity.Name, transactionId, queueId, (a) => true, cascade);
            }
            catch (ArgumentException exc)
            {
                ModelState.AddModelError("Queue", exc);
                return BadRequest(ModelState);
            }
            catch (System.UnauthorizedAccessException)
            {
                return StatusCode(HttpStatusCode.Forbidden);
            }
            // Success returns 204 with no body, matching the declared NoContent response.
            if (exists) return StatusCode(HttpStatusCode.NoContent);
            else return NotFound();
        }

        /// <summary>
        /// Gets the list of teams related to a queue
        /// </summary>
        /// <param name="queueId">Unique identifier of the queue</param>
        /// <param name="allowOutdated">Specifies if outdated value are accepted.</param>
        /// <returns>
        /// OK Operation completed successfully
        /// NotFound Queue not found
        /// InternalServerError An unexpected error condition occured
        /// Unauthorized Authentication required
        /// </returns>
        [Route("queues/{queueId}/teams")]
        [Description("Gets the list of teams related to a queue")]
        [SwaggerTag("Admin:Queues")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Models.List<QueueTeamSummary>), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Queue not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        public IHttpActionResult GetQueueTeamsList([Description("Unique identifier of the queue")] string queueId, [DefaultValue(false)][Description("Specifies if outdated value are accepted.")] bool allowOutdated = false)
        {
            IAdminApi adminApi = GetAdminApi();
            // A null list means the queue itself was not found; an existing queue with no teams is
            // expected to come back as an empty, non-null list and yields 200.
            var item = adminApi.GetQueueTeamsList(User.Identity.Name, queueId, allowOutdated);
            if (item == null) return NotFound();
            else return Ok(new Models.List<QueueTeamSummary>(item));
        }

        /// <summary>
        /// Gets details on a queue-team crosspoint
        /// </summary>
        /// <param name="queueId">Unique identifier of the queue</param>
        /// <param name="teamId">Unique identifier of the team</param>
        /// <param name="allowOutdated">Specifies if outdated value are accepted.</param>
        /// <returns>
        /// OK Operation completed successfully
        /// NotFound Team or queue not found
        /// InternalServerError An unexpected error condition occured
        /// Unauthorized Authentication required
        /// </returns>
        [Route("queues/{queueId}/teams/{teamId}", Name="AdminControllerGetQueueTeam")]
        [Description("Gets details on a queue-team crosspoint")]
        [SwaggerTag("Admin:Queues")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(QueueTeam), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Team or queue not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        public IHttpActionResult GetQueueTeam([Description("Unique identifier of the queue")] string queueId, [Description("Unique identifier of the team")] string teamId, [DefaultValue(false)][Description("Specifies if outdated value are accepted.")] bool allowOutdated = false)
        {
            IAdminApi adminApi = GetAdminApi();
            // Null covers both a missing queue and a missing team, which is why NotFound reads
            // "Team or queue not found".
            var item = adminApi.GetQueueTeam(User.Identity.Name, queueId, teamId, allowOutdated);
            if (item == null) return NotFound();
            else return Ok(item);
        }

        /// <summary>
        /// Update a queue-team crosspoint
        /// </summary>
        /// <param name="queueId">Unique identifier of the queue</param>
        /// <param name="teamId">Unique identifier of the team</param>
        /// <param name="data">Data specifying the properties to update</param>
        /// <param name="transactionId">Related transaction</param>
        /// <returns>
        /// OK Link between queue and team updated successfully
        /// Created Link between queue and team created successfully
        /// NotFound Team or queue not found
        /// BadRequest Invalid request
        /// InternalServerError An unexpected error condition occured
        /// Unauthorized Authentication required
        /// Forbidden The server refuses to fulfill the request (rights)
        /// </returns>
        [Route("queues/{queueId}/teams/{teamId}")]
        [Description("Update a queue-team crosspoint")]
        [SwaggerTag("Admin:Queues")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(QueueTeam), Description = "Link between queue and team updated successfully")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(QueueTeam), Description = "Link between queue and team created successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Team or queue not found")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PostQueueTeamUpdate([Description("Unique identifier of the queue")] string queueId, [Description("Unique identifier of the team")] string teamId, [FromBody][Description("Data specifying the properties to update")] QueueTeamData data, [DefaultValue(null)][Description("Related transaction")] string transactionId = null)
        {
            IAdminApi adminApi = GetAdminApi();
            // Here the API is obtained before validation, unlike the queue actions, and there is
            // no finally cleanup of data.
            if (!ModelState.IsValid) return BadRequest(ModelState);
            if (data == null) return InternalServerError();
            QueueTeam item;
            try
            {
                // Unlike the queue update, existence is not tracked; a null result from
                // UpdateQueueTeam is the only NotFound signal.
                item = adminApi.UpdateQueueTeam(User.Identity.Name, transactionId, queueId, teamId, data, (a) => true);
            }
            catch (ArgumentException exc)
            {
                ModelState.AddModelError("Queue", exc);
                return BadRequest(ModelState);
            }
            catch (System.UnauthorizedAccessException)
            {
                return StatusCode(HttpStatusCode.Forbidden);
            }
            // Only 200 or 404 are returned here even though 201 is declared for this route.
            if (item == null) return NotFound();
            else return Ok(item);
        }

        /// <summary>
        /// Create or replace a queue-team crosspoint
        /// </summary>
        /// <param name="queueId">Unique identifier of the queue</param>
        /// <param name="teamId">Unique identifier of the team</param>
        /// <param name="data">Data specifying the properties to update</param>
        /// <param name="transactionId">Related transaction</param>
        /// <returns>
        /// OK Link between queue and team replaced successfully
        /// Created Link between queue and team created successfully
        /// NotFound Team or queue not found
        /// BadRequest Invalid request
        /// InternalServerError An unexpected error condition occured
        /// Unauthorized Authentication required
        /// Forbidden The server refuses to fulfill the request (rights)
        /// </returns>
        [Route("queues/{queueId}/teams/{teamId}")]
        [Description("Create or replace a queue-team crosspoint")]
        [SwaggerTag("Admin:Queues")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(QueueTeam), Description = "Link between queue and team replaced successfully")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(QueueTeam), Description = "Link between queue and team created successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Team or queue not found")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PutQueueTeamCreateOrReplace([Description("Unique identifier of the queue")] string queueId, [Description("Unique identifier of the team")] string teamId, [FromBody][Description("Data specifying the properties to update")] QueueTeamCreationData data, [DefaultValue(null)][Description("Related transaction")] string transactionId = null)
        {
            IAdminApi adminApi = GetAdminApi();
            if (!ModelState.IsValid) return BadRequest(ModelState);
            if (data == null) return InternalServerError();
            bool exists = false;
            QueueTeam item;
            try
            {
                // The callback records whether the queue-team link already existed, which selects
                // 200 or 201 once a non-null item has come back.
                item = adminApi.CreateOrReplaceQueueTeam(User.Identity.Name, transactionId, queueId, teamId, data, (a) => { exists = a != null; return true; });
            }
            catch (ArgumentException exc)
            {
                ModelState.AddModelError("Queue", exc);
                return BadRequest(ModelState);
            }
            catch (System.UnauthorizedAccessException)
            {
                return StatusCode(HttpStatusCode.Forbidden);
            }
            // A null item is checked first so that a missing queue or team gives 404 before the
            // created/replaced decision.
            if (item == null) return NotFound();
            if (exists) return Ok(item);
            else return CreatedAtRoute("AdminControllerGetQueueTeam", new { queueId = queueId, teamId = teamId }, item);
        }

        /// <summary>
        /// Remove a queue-team crosspoint
        /// </summary>
        /// <param name="queueId">Unique identifier of the queue</param>
        /// <param name="teamId">Unique identifier of the team</param>
        /// <param name="transactionId">Related transaction</param>
        /// <returns>
        /// NoContent Link between queue and team removed successfully
        /// NotFound Team or queue not found
        /// BadRequest Invalid request
        /// InternalServerError An unexpected error condition occured
        /// Unauthorized Authentication required
        /// Forbidden The server refuses to fulfill the request (rights)
        /// </returns>
        [Route("queues/{queueId}/teams/{teamId}")]
        [Description("Remove a queue-team crosspoint")]
        [SwaggerTag("Admin:Queues")]
        [SwaggerResponse(HttpStatusCode.NoContent, Description = "Link between queue and team removed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Team or queue not found")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult DeleteQueueTeamCreateOrReplace([Description("Unique identifier of the queue")] string queueId, [Description("Unique identifier of the team")] string teamId, [DefaultValue(null)][Description("Related transaction")] string transactionId = null)
        {
            IAdminApi adminApi = GetAdminApi();
            bool exists = false;
            bool success = false;
            try
            {
                // The callback's existence flag is recorded but the response depends only on the
                // returned success value.
                success = adminApi.DeleteQueueTeam(User.Identity.Name, transactionId, queueId, teamId, (a) => { exists = a != null; return true; });
            }
            catch (ArgumentException exc)
            {
                ModelState.AddModelError("Queue", exc);
                return BadRequest(ModelState);
            }
            catch (System.UnauthorizedAccessException)
            {
                return StatusCode(HttpStatusCode.Forbidden);
            }
            // A false result from DeleteQueueTeam is reported as NotFound regardless of whether
            // the link was seen by the callback.
            if (success) return StatusCode(HttpStatusCode.NoContent);
            else return NotFound();
        }
#endregion

        #region Campaigns

        /// <summary>
        /// Gets a list of campaigns
        /// </summary>
        /// <param name="fromMarker">Starting item (allowing pagination)</param>
        /// <param name="allowOutdated">Specifies if outdated value are accepted.</param>
        /// <returns>
        /// OK Operation completed successfully
        /// InternalServerError An unexpected error condition occured
        /// Unauthorized Authentication required
        /// </returns>
        [Route("campaigns")]
        [Description("Gets a list of campaigns")]
        [SwaggerTag("Admin:Campaigns")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Models.List<CampaignSummary>), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        public IHttpActionResult GetCampaignsList([DefaultValue(null)][Description("Starting item (allowing pagination)")] string fromMarker = null, [DefaultValue(false)][Description("Specifies if outdated value are accepted.")] bool allowOutdated = false)
        {
            IAdminApi adminApi = GetAdminApi();
            // fromMarker is accepted by the route but is not passed to GetCampaignsList, so every
            // call returns the list as the API provides it.
            var item = adminApi.GetCampaignsList(User.Identity.Name, allowOutdated);
            // A null list is answered with 404 even though this route declares only 200, 500 and
            // 401.
            if (item == null) return NotFound();
            else return Ok(new Models.List<CampaignSummary>(item));
        }

        /// <summary>
        /// Gets detailed information about a campaign
        /// </summary>
        /// <param name="campaignId">Unique identifier of the campaign</param>
        /// <param name="allowOutdated">Specifies if outdated value are accepted.</param>
        /// <returns>
        /// OK Operation completed successfully
        /// NotFound Campaign not found
        /// InternalServerError An unexpected error condition occured
        /// Unauthorized Authentication required
        /// </returns>
        [Route("campaigns/{campaignId}", Name = "AdminControllerGetCampaign")]
        [Description("Gets detailed information about a campaign")]
        [SwaggerTag("Admin:Campaigns")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Campaign), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Campaign not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        public IHttpActionResult GetCampaign([Description("Unique identifier of the campaign")] string campaignId, [DefaultValue(false)][Description("Specifies if outdated value are accepted.")] bool allowOutdated = false)
        {
            IAdminApi adminApi = GetAdminApi();
            // Null means the campaign does not exist or is not visible to this user; both give
            // 404.
            var item = adminApi.GetCampaign(User.Identity.Name, campaignId, allowOutdated);
            if (item == null) return NotFound();
            else return Ok(item);
        }

        /// <summary>
        /// Updates a campaign
        /// </summary>
        /// <param name="campaignId">Unique identifier of the campaign</param>
        /// <param name="data">Data specifying the properties to update</param>
        /// <param name="transactionId">Related transaction</param>
        /// <returns>
        /// OK Campaign updated successfully
        /// NotFound Campaign not found
        /// InternalServerError An unexpected error condition occured
        /// BadRequest Invalid request
        /// Unauthorized Authentication required
        /// Forbidden The server refuses to fulfill the request (rights)
        /// </returns>
        [Route("campaigns/{campaignId}")]
        [Description("Updates a campaign")]
        [SwaggerTag("Admin:Campaigns")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Campaign), Description = "Campaign updated successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Campaign not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PostCampaignUpdate([Description("Unique identifier of the campaign")] string campaignId, [FromBody][Description("Data specifying the properties to update")] CampaignData data, [DefaultValue(null)][Description("Related transaction")] string transactionId = null)
        {
            bool exists = false;
            try
            {
                if (!ModelState.IsValid) return BadRequest(ModelState);
                if (data == null) return InternalServerError();
                IAdminApi adminApi = GetAdminApi();
                Campaign item;
                try
                {
                    // As with queues, the callback receives the current campaign or null and its
                    // result decides 200 versus 404.
                    item = adminApi.UpdateCampaign(User.Identity.Name, transactionId, campaignId, data, (a) => { exists = a != null; return true; });
                }
                catch (ArgumentException exc)
                {
                    // Argument errors are keyed under "Campaign" in the model state rather than
                    // "Queue".
                    ModelState.AddModelError("Campaign", exc);
                    return BadRequest(ModelState);
                }
                catch (System.UnauthorizedAccessException)
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }
                if (exists) return Ok(item);
                else return NotFound();
            }
            finally
            {
                // Cleanup of modified-property tracking runs on every exit path, as for the queue
                // write actions.
                if (data != null) ApiHelper.RemoveModifiedProperties(data);
            }
        }

        #endregion
    }
}
