/*
 * Exposes admin HTTP endpoints that create, replace, update, delete and read processors, a
 * campaign's inbound activities, and the qualifications enabled on those activities. Every action
 * gets an IAdminApi from GetAdminApi and passes it the caller's identity name, the optional
 * transactionId query value and the route identifiers, so the controller keeps no state between
 * requests. Outcomes are translated the same way throughout: an ArgumentException becomes 400 with
 * the error added to ModelState, and an UnauthorizedAccessException becomes 403. A null or false
 * result becomes 404, and a new item gets 201 with a Location built from a named GET route.
 * Actions that take a body pass it to ApiHelper.RemoveModifiedProperties in a finally block,
 * however they exit.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Web.Http;
using System.Net;
using System.Web.Http.Results;
using Belnolia.Api.Annotations;
using Newtonsoft.Json;
using Belnolia.Api.Models;
using System.Net.Http;
using System.Net.Http.Headers;
using Belnolia.Api.Admin.Models;
using Belnolia.Api.Annotations.Models;
using Belnolia.Api.Core;
using Belnolia.Api.Statistics.Models;
using Belnolia.Api.Subscriptions.v1_2;
using Belnolia.Api.Subscriptions.v1_3;
using Belnolia.Api.Admin;

namespace Belnolia.Api
{
    public partial class AdminController : ApiController, IApiInterface, Belnolia.Api.Admin.IApiUriBuilder
    {
        #region V1_0

        /// <summary>
        /// Creates a processor from the body. Under Web API's naming convention the Post prefix of
        /// the method name selects the HTTP verb, which is what lets PutProcessorCreate share the
        /// same "processors" template. The response is 201 with the new processor, 400 for invalid
        /// model state or an ArgumentException, 403 when the API refuses the caller, and 500 when
        /// no body was bound.
        /// </summary>
        [Route("processors")]
        [SwaggerTag("Admin:Processors")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(Processor), Description = "Processor created successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        [Description("Creates a processor")]
        public IHttpActionResult PostProcessorCreate([FromBody] [Description("Data specifying the properties of the processor to create")] ProcessorCreationData data, [DefaultValue(null)] [Description("Related transaction")] string transactionId = null)
        {
            // The try/finally covers every return below, including the early ones, so the body
            // always reaches RemoveModifiedProperties before the response leaves the action.
            try
            {
                // Model binding and validation have already run by this point. Checking here,
                // before the null test, means a malformed body yields 400 with the binder's errors
                // rather than 500.
                if (!ModelState.IsValid)
                    return BadRequest(ModelState);
                // A missing body is reported as 500, not 400, so a client that sends no JSON sees
                // an internal error.
                if (data == null)
                    return InternalServerError();
                IAdminApi api = GetAdminApi();
                Processor created = null;
                try
                {
                    // The caller's identity name goes to the API with the request. A refusal comes
                    // back as the UnauthorizedAccessException handled below.
                    created = api.CreateProcessor(
                        User.Identity.Name,
                        transactionId,
                        data);
                }
                catch(ArgumentException ex)
                {
                    // The exception is stored under the "Processor" key, so the 400 body lists the
                    // API's argument error under that name rather than under a property path.
                    ModelState.AddModelError("Processor", ex);
                    return BadRequest(ModelState);
                }
                catch (UnauthorizedAccessException)
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }

                // Builds the Location header from the route named AdminControllerGetProcessor,
                // with processorId set to the Id on the processor the API returned. The created
                // processor is sent as the body.
                return CreatedAtRoute("AdminControllerGetProcessor", new
                {
                    processorId = created.Id
                }, created);
            }
            finally
            {
                // The null guard is needed because the finally also runs after the early return
                // for a missing body.
                if (data != null)
                    Belnolia.Api.Admin.ApiHelper.RemoveModifiedProperties(data);
            }
        }

        /// <summary>
        /// Creates or replaces a processor at an id the caller chooses. Unlike the POST create, the
        /// status depends on what the callback learns from the API: 200 for a replacement, 201 for
        /// a new processor.
        /// </summary>
        [Route("processors/{processorId}")]
        [SwaggerTag("Admin:Processors")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Processor), Description = "Processor replaced successfully")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(Processor), Description = "Processor created successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        [Description("Create or replaces a processor")]
        public IHttpActionResult PutProcessorCreateOrReplace([Description("Unique identifier of the processor")] string processorId, [FromBody] [Description("Data specifying the properties of the processor to create or replace")] ProcessorCreationData data, [DefaultValue(null)] [Description("Related transaction")] string transactionId = null)
        {
            try
            {
                if (!ModelState.IsValid)
                    return BadRequest(ModelState);
                if (data == null)
                    return InternalServerError();
                // This stays false unless the API calls the callback below with a non-null
                // processor. If the callback is never called, the result is treated as a creation.
                bool exists = false;
                IAdminApi api = GetAdminApi();
                Processor updated = null;
                try
                {
                    // The lambda is the only way this action learns whether the processor already
                    // existed. It records the argument's nullness in the captured local and always
                    // returns true, so the controller itself never vetoes the operation.
                    updated = api.CreateOrReplaceProcessor(
                        User.Identity.Name,
                        transactionId,
                        processorId,
                        data,
                        pro => { exists = pro != null; return true; }
                        );
                }
                catch (ArgumentException ex)
                {
                    ModelState.AddModelError("Processor", ex);
                    return BadRequest(ModelState);
                }
                catch (UnauthorizedAccessException)
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }

                // Example: for PUT processors/p7, if the API passes the old p7 to the callback,
                // exists becomes true and the answer is 200 with the replaced item. If the
                // callback sees null, the answer is 201 with a Location that uses updated.Id.
                if (exists)
                    return Ok(updated);
                else
                    return CreatedAtRoute("AdminControllerGetProcessor", new
                    {
                        processorId = updated.Id
                    }, updated);
            }
            finally
            {
                if (data != null)
                    Belnolia.Api.Admin.ApiHelper.RemoveModifiedProperties(data);
            }
        }

        /// <summary>
        /// PUT on the collection route behaves exactly like the POST create; the Put prefix selects
        /// the verb by convention.
        /// </summary>
        [Route("processors")]
        [SwaggerTag("Admin:Processors")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(Processor), Description = "Processor created successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        [Description("Creates a processor")]
        public IHttpActionResult PutProcessorCreate([FromBody] [Description("Data specifying the properties of the processor to create")] ProcessorCreationData data, [DefaultValue(null)] [Description("Related transaction")] string transactionId = null)
        {
            // Delegating keeps validation, error mapping and the finally cleanup in one place. The
            // cleanup runs inside the callee, so it is not repeated here.
            return PostProcessorCreate(data, transactionId);
        }

        /// <summary>
        /// Deletes a processor, and its related items too when cascade is true. There is no body,
        /// so this action has no model-state check and no cleanup step.
        /// </summary>
        [Route("processors/{processorId}")]
        [SwaggerTag("Admin:Processors")]
        [SwaggerResponse(HttpStatusCode.NoContent, Description = "Processor deleted successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Processor not found")]
        [Description("Deletes a processor")]
        public IHttpActionResult DeleteProcessor([Description("Unique identifier of the processor")] string processorId, [DefaultValue(false)] [Description("Specifies if related items are affected.")] bool cascade = false, [DefaultValue(null)] [Description("Related transaction")] string transactionId = null)
        {
            IAdminApi api = GetAdminApi();

            bool deleted = false;
            try
            {
                // The confirmation callback ignores the processor it receives and always returns
                // true, so the controller never blocks a deletion the API is willing to make.
                deleted = api.DeleteProcessor(
                    User.Identity.Name,
                    transactionId,
                    processorId,
                    pro => { return true; }
                    , cascade);
            }
            catch (ArgumentException ex)
            {
                ModelState.AddModelError("Processor", ex);
                return BadRequest(ModelState);
            }
            catch (UnauthorizedAccessException)
            {
                return StatusCode(HttpStatusCode.Forbidden);
            }

            // A false result from the API, rather than an exception, is mapped to 404. A
            // successful deletion has no body, hence 204.
            if (deleted)
                return StatusCode(HttpStatusCode.NoContent);
            else
                return NotFound();
        }

        /// <summary>
        /// The inbound-activity create actions pass this route name to CreatedAtRoute, so renaming
        /// it changes the Location headers they produce. allowOutdated is passed to the API
        /// unchanged.
        /// </summary>
        [Route("campaigns/{campaignId}/inboundactivities/{activityId}", Name = "AdminControllerGetInboundActivity")]
        [SwaggerTag("Admin:Inbound activities")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(InboundActivity), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Campaign or inbound activity not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [Description("Gets detailed information about an inbound activity")]
        public IHttpActionResult GetInboundActivity([Description("Unique identifier of the campaign")] string campaignId, [Description("Unique identifier of the inbound activity")] string activityId, [DefaultValue(false)] [Description("Specifies if outdated value are accepted.")] bool allowOutdated = false)
        {
            // Any null from the API gives the same 404, whichever identifier could not be
            // resolved.
            InboundActivity item = GetAdminApi().GetInboundActivity(User.Identity.Name, campaignId, activityId, allowOutdated); if (item == null)
                return NotFound();
            else
                return Ok(item);
        }

        /// <summary>
        /// Partially updates an existing inbound activity and never creates one. If the callback
        /// does not report an existing activity, the answer is 404 even when the API returned an
        /// object.
        /// </summary>
        [Route("campaigns/{campaignId}/inboundactivities/{activityId}")]
        [SwaggerTag("Admin:Inbound activities")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Team), Description = "Inbound activity updated successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Campaign or inbound activity not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        [Description("Updates an inbound activity")]
        public IHttpActionResult PostInboundActivityUpdate([Description("Unique identifier of the campaign")] string campaignId, [Description("Unique identifier of the inbound activity")] string activityId, [FromBody] [Description("Data specifying the properties to update")] InboundActivityData data, [DefaultValue(null)] [Description("Related transaction")] string transactionId = null)
        {
            try
            {
                if (!ModelState.IsValid)
                    return BadRequest(ModelState);
                if (data == null)
                    return InternalServerError();
                // Only the callback sets this flag. If it is still false after the call, the
                // action answers 404.
                bool exists = false;
                IAdminApi api = GetAdminApi();
                InboundActivity updated = null;
                try
                {
                    // Uses the same callback pattern as the processor replace. The argument's
                    // nullness is recorded and true is returned, so the update is never vetoed
                    // here.
                    updated = api.UpdateInboundActivity(
                        User.Identity.Name,
                        transactionId,
                        campaignId,
                        activityId,
                        data,
                        acti => { exists = acti != null; return true; }
                        );
                }
                catch (ArgumentException ex)
                {
                    ModelState.AddModelError("InboundActivity", ex);
                    return BadRequest(ModelState);
                }
                catch (UnauthorizedAccessException)
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }

                // Example: if the API passes the existing activity a3 of campaign c1 to the
                // callback, exists is true and 200 is returned with the updated activity.
                if (exists)
                    return Ok(updated);

                // Reached when the callback never received an existing activity, whatever the API
                // returned in updated.
                return NotFound();
            }
            finally
            {
                if (data != null)
                    Belnolia.Api.Admin.ApiHelper.RemoveModifiedProperties(data);
            }
        }


        /// <summary>
        /// Creates an activity under the campaign named in the route. The Location header uses the
        /// Id on the object the API returns.
        /// </summary>
        [Route("campaigns/{campaignId}/inboundactivities")]
        [SwaggerTag("Admin:Inbound activities")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(Team), Description = "Inbound activity created successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        [Description("Creates an inbound activity")]
        public IHttpActionResult PostInboundActivityCreate([Description("Unique identifier of the campaign")] string campaignId, [FromBody] [Description("Data specifying the properties of the inbound activity to create")] InboundActivityCreationData data, [DefaultValue(null)] [Description("Related transaction")] string transactionId = null)
        {
            try
            {
                if (!ModelState.IsValid)
                    return BadRequest(ModelState);
                if (data == null)
                    return InternalServerError();
                IAdminApi api = GetAdminApi();
                InboundActivity created = null;
                try
                {
                    // The campaignId comes from the route, so it is the route, not the body, that
                    // picks which campaign this call targets.
                    created = api.CreateInboundActivity(
                        User.Identity.Name,
                        transactionId,
                        campaignId,
                        data);
                }
                catch (ArgumentException ex)
                {
                    // All inbound-activity and qualification actions in this file record their
                    // errors under the "InboundActivity" key.
                    ModelState.AddModelError("InboundActivity", ex);
                    return BadRequest(ModelState);
                }
                catch (UnauthorizedAccessException)
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }

                // Both route values are needed because the named GET template has two parameters.
                // Example: campaignId "c1" and created.Id "a9" fill
                // campaigns/c1/inboundactivities/a9 for the Location header.
                return CreatedAtRoute("AdminControllerGetInboundActivity", new
                {
                    campaignId = campaignId,
                    activityId = created.Id
                }, created);
            }
            finally
            {
                if (data != null)
                    Belnolia.Api.Admin.ApiHelper.RemoveModifiedProperties(data);
            }
        }

        /// <summary>
        /// Creates or replaces an activity at a caller-chosen id inside a campaign. Compared with
        /// the processor variant, it also answers 404 when the API returns null.
        /// </summary>
        [Route("campaigns/{campaignId}/inboundactivities/{activityId}")]
        [SwaggerTag("Admin:Inbound activities")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Team), Description = "Inbound activity replaced successfully")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(Team), Description = "Inbound activity created successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        [Description("Create or replaces an inbound activity")]
        public IHttpActionResult PutInboundActivityCreateOrReplace([Description("Unique identifier of the campaign")] string campaignId, [Description("Unique identifier of the inbound activity")] string activityId, [FromBody] [Description("Data specifying the properties of the inbound activity to create or replace")] InboundActivityCreationData data, [DefaultValue(null)] [Description("Related transaction")] string transactionId = null)
        {
            try
            {
                if (!ModelState.IsValid)
                    return BadRequest(ModelState);
                if (data == null)
                    return InternalServerError();
                bool exists = false;
                IAdminApi api = GetAdminApi();
                InboundActivity updated = null;
                try
                {
                    // The callback fills exists, as in the other create-or-replace actions. The
                    // route activityId goes to the API, but the Location below uses the Id on the
                    // returned object.
                    updated = api.CreateOrReplaceInboundActivity(
                        User.Identity.Name,
                        transactionId,
                        campaignId,
                        activityId,
                        data,
                        acti => { exists = acti != null; return true; }
                        );
                }
                catch (ArgumentException ex)
                {
                    ModelState.AddModelError("InboundActivity", ex);
                    return BadRequest(ModelState);
                }
                catch (UnauthorizedAccessException)
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }

                // This check runs before exists is read, so a null result always gives 404, even
                // if the callback had reported an existing activity.
                if (updated == null)
                    return NotFound();

                // Example: for PUT campaigns/c1/inboundactivities/a2, if the callback sees null,
                // exists stays false and the answer is 201 with a Location built from c1 and
                // updated.Id. If the callback got the existing a2, the answer is 200 with the
                // replaced activity.
                if (exists)
                    return Ok(updated);
                else
                    return CreatedAtRoute("AdminControllerGetInboundActivity", new
                    {
                        campaignId = campaignId,
                         activityId = updated.Id
                    }, updated);
            }
            finally
            {
                if (data != null)
                    Belnolia.Api.Admin.ApiHelper.RemoveModifiedProperties(data);
            }
        }

        /// <summary>
        /// PUT on the activity collection is an alias for the POST create and produces the same
        /// responses.
        /// </summary>
        [Route("campaigns/{campaignId}/inboundactivities")]
        [SwaggerTag("Admin:Inbound activities")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(Team), Description = "Inbound activity created successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        [Description("Creates an inbound activity")]
        public IHttpActionResult PutInboundActivityCreate([Description("Unique identifier of the campaign")] string campaignId, [FromBody] [Description("Data specifying the properties of the inbound activity to create")] InboundActivityCreationData data, [DefaultValue(null)] [Description("Related transaction")] string transactionId = null)
        {
            // The callee's finally handles the body cleanup, so nothing else is needed here.
            return PostInboundActivityCreate(campaignId, data, transactionId);
        }

        /// <summary>
        /// Deletes one activity of a campaign and passes cascade to the API. Like the processor
        /// delete, it has no body, so it skips the model-state check and cleanup.
        /// </summary>
        [Route("campaigns/{campaignId}/inboundactivities/{activityId}")]
        [SwaggerTag("Admin:Inbound activities")]
        [SwaggerResponse(HttpStatusCode.NoContent, Description = "Inbound activity deleted successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Campaign or inbound activity not found")]
        [Description("Deletes an inbound activity")]
        public IHttpActionResult DeleteInboundActivity([Description("Unique identifier of the campaign")] string campaignId, [Description("Unique identifier of the inbound activity")] string activityId, [DefaultValue(false)] [Description("Specifies if related items are affected.")] bool cascade = false, [DefaultValue(null)] [Description("Related transaction")] string transactionId = null)
        {
            IAdminApi api = GetAdminApi();

            bool deleted = false;
            try
            {
                // The confirmation callback always returns true and never looks at the activity it
                // receives.
                deleted = api.DeleteInboundActivity(
                    User.Identity.Name,
                    transactionId,
                    campaignId,
                    activityId,
                    acti => { return true; }
                    , cascade);
            }
            catch (ArgumentException ex)
            {
                ModelState.AddModelError("InboundActivity", ex);
                return BadRequest(ModelState);
            }
            catch (UnauthorizedAccessException)
            {
                return StatusCode(HttpStatusCode.Forbidden);
            }

            // A false result from the API becomes 404, and a successful deletion returns 204 with
            // no body.
            if (deleted)
                return StatusCode(HttpStatusCode.NoContent);
            else
                return NotFound();
        }



        /// <summary>
        /// Lists the qualifications attached to one activity of a campaign and passes allowOutdated
        /// to the API.
        /// </summary>
        [Route("campaigns/{campaignId}/inboundactivities/{activityId}/qualifications")]
        [SwaggerTag("Admin:Inbound activities")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Models.List<QualificationSummary>), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "activity not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [Description("Gets the list of qualification related to an activity")]
        public IHttpActionResult GetInboundActivityQualificationsList([Description("Unique identifier of the campaign")] string campaignId, [Description("Unique identifier of the inbound activity")] string activityId, [DefaultValue(false)] [Description("Specifies if outdated value are accepted.")] bool allowOutdated = false)
        {
            // The API's sequence is wrapped in Models.List for the response body. An empty
            // sequence still gives 200; only null gives 404.
            var list = GetAdminApi().GetInboundActivityQualificationsList(User.Identity.Name, campaignId, activityId, allowOutdated); if (list == null)
                return NotFound();
            else
                return Ok(new Models.List<QualificationSummary>(list));
        }

        /// <summary>
        /// Ensures a qualification is enabled on an activity. The qualification id comes from the
        /// route and there is no request body, so repeated calls go through the same API call, and
        /// its result alone decides the response.
        /// </summary>
        [Route("campaigns/{campaignId}/inboundactivities/{activityId}/qualifications/{qualificationId}")]
        [SwaggerTag("Admin:Inbound activities")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(QualificationSummary), Description = "Qualification enabled on activity")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Campaign, activity or qualification not found")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        [Description("Ensure a qualification is enabled on an activity")]
        public IHttpActionResult PostInboundActivityQualificationCreateOrUpdate([Description("Unique identifier of the campaign")] string campaignId, [Description("Unique identifier of the inbound activity")] string activityId, [Description("Unique identifier of the qualification")] string qualificationId, [DefaultValue(null)] [Description("Related transaction")] string transactionId = null)
        {
            // Here the API is obtained before validation, unlike in the actions with a body. Only
            // route and query values are bound, so any model-state error comes from those.
            IAdminApi api = GetAdminApi();
            if (!ModelState.IsValid)
                return BadRequest(ModelState);
            QualificationSummary result = null;
            try
            {
                // The API returns the summary of the enabled qualification, and a null result is
                // answered with 404 below.
                result = api.EnableInboundActivityQualification(
                    User.Identity.Name,
                    transactionId,
                    campaignId,
                    activityId,
                    qualificationId
                    );
            }
            catch (ArgumentException ex)
            {
                ModelState.AddModelError("InboundActivity", ex);
                return BadRequest(ModelState);
            }
            catch (UnauthorizedAccessException)
            {
                return StatusCode(HttpStatusCode.Forbidden);
            }

            // Every null result collapses into one 404 that does not say which of the three
            // identifiers was unknown.
            if (result == null)
                return NotFound();

            return Ok(result);
        }

        /// <summary>
        /// PUT on the same template behaves exactly like the POST above.
        /// </summary>
        [Route("campaigns/{campaignId}/inboundactivities/{activityId}/qualifications/{qualificationId}")]
        [SwaggerTag("Admin:Inbound activities")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(QualificationSummary), Description = "Qualification enabled on activity")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Campaign, activity or qualification not found")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        [Description("Ensure a qualification is enabled on an activity")]
        public IHttpActionResult PutInboundActivityQualificationCreateOrReplace([Description("Unique identifier of the campaign")] string campaignId, [Description("Unique identifier of the inbound activity")] string activityId, [Description("Unique identifier of the qualification")] string qualificationId, [DefaultValue(null)] [Description("Related transaction")] string transactionId = null)
        {
            // Pure delegation; there is no body, so no cleanup is needed.
            return PostInboundActivityQualificationCreateOrUpdate(campaignId, activityId, qualificationId, transactionId);
        }
        #endregion
    }

}
