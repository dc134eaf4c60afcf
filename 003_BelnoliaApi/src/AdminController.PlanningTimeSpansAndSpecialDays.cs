/*
 * Admin HTTP actions for the time spans and special days nested under a planning, each calling the
 * IAdminApi from GetAdminApi with the caller's identity name. Read actions answer 404 when the API
 * returns null and 200 otherwise, wrapping list results in Models.List. The time-span write
 * actions map errors the same way as the planning actions: 400 for invalid model state or
 * ArgumentException (recorded under the "Planning" key), 500 for a null body and 403 for
 * UnauthorizedAccessException. Unlike the planning actions, they have no finally cleanup of the
 * body. Create-or-replace uses an existence callback to choose between 200 and 201, and delete
 * maps the API's boolean result to 204 or 404.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Web.Http;
using Belnolia.Api.Admin;
using Belnolia.Api.Admin.Models;
using Belnolia.Api.Annotations;
using Belnolia.Api.Core;
using Belnolia.Api.Models;
using Newtonsoft.Json.Linq;

namespace Belnolia.Api
{
    public partial class AdminController
    {
        #region PlanningTimeSpans

        /// <summary>
        /// Gets the list of planningTimeSpans related to a planning
        /// </summary>
        [Description("Gets the list of planningTimeSpans related to a planning")]
        [SwaggerTag("Admin:Plannings")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Models.List<PlanningTimeSpanSummary>), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Planning not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(System.Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [Route("plannings/{planningId}/timespans")]
        public IHttpActionResult GetPlanningTimeSpansList([Description("Unique identifier of the planning")]string planningId,
            [Description("Specifies if outdated value are accepted.")][DefaultValue(false)]bool allowOutdated = false)
        {
            // The list comes from the API for this planningId. allowOutdated is forwarded
            // unchanged, and how it affects the result is decided inside the API.
            IAdminApi api = GetAdminApi();
            IEnumerable<PlanningTimeSpanSummary> timeSpans = api.GetPlanningTimeSpansList(this.User.Identity.Name, planningId, allowOutdated);

            // Only a null result is treated as "planning not found". An existing planning with no
            // time spans returns a non-null empty sequence and gets 200 with an empty list.
            if (timeSpans == null)
            {
                return NotFound();
            }
            else
            {
                // The sequence is wrapped in Models.List, the type declared for the 200 response.
                return Ok(new Models.List<PlanningTimeSpanSummary>(timeSpans));
            }
        }

        /// <summary>
        /// Gets details about a planningTimeSpan
        /// </summary>
        [Description("Gets details about a planningTimeSpan")]
        [SwaggerTag("Admin:Plannings")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(PlanningTimeSpan), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Planning or time span not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(System.Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [Route("plannings/{planningId}/timespans/{planningTimeSpanId}", Name="AdminControllerGetPlanningTimeSpan")]
        public IHttpActionResult GetPlanningTimeSpan([Description("Unique identifier of the planningTimeSpan")]string planningTimeSpanId, 
            [Description("Specifies if outdated value are accepted.")][DefaultValue(false)]bool allowOutdated = false)
        {
            // Only planningTimeSpanId and allowOutdated are passed to the API. The planningId
            // route segment is matched by the template but not bound to a parameter of this
            // action.
            IAdminApi api = GetAdminApi();
            PlanningTimeSpan planningTimeSpan = api.GetPlanningTimeSpan(this.User.Identity.Name, planningTimeSpanId, allowOutdated);

            // A null result from the API is the only not-found signal here and becomes 404.
            if (planningTimeSpan == null)
            {
                return NotFound();
            }
            else
            {
                return Ok(planningTimeSpan);
            }
        }


        /// <summary>
        /// Update a planningTimeSpan
        /// </summary>
        [Description("Update a planningTimeSpan")]
        [SwaggerTag("Admin:Plannings")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(PlanningTimeSpan), Description = "Link between planning and planningTimeSpan updated successfully")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(PlanningTimeSpan), Description = "Link between planning and planningTimeSpan created successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Planning or time span not found")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(System.Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        [Route("plannings/{planningId}/timespans/{planningTimeSpanId}")]
        public IHttpActionResult PostPlanningTimeSpanUpdate([Description("Unique identifier of the planningTimeSpan")]string planningTimeSpanId,
            [Description("Data specifying the properties to update"), FromBody]PlanningTimeSpanData data,
            [Description("Related transaction")][DefaultValue(null)]string transactionId = null)
        {
            // The API is obtained before the guards run, but the model-state and null checks still
            // come before any call on it.
            IAdminApi api = GetAdminApi();
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            // A null body answers 500, as in the planning actions.
            if (data == null)
            {
                return InternalServerError();
            }

            // The response depends on whether this stays null after the call: null becomes 404,
            // and any returned time span becomes 200.
            PlanningTimeSpan planningTimeSpan = null;

            try
            {
                // The callback ignores f and returns true, so no existence flag is kept. On
                // success this action can therefore answer only 200 or 404.
                planningTimeSpan = api.UpdatePlanningTimeSpan(this.User.Identity.Name, transactionId, planningTimeSpanId, data, f =>
                    {
                        return true;
                    }
                );
            }
            catch (ArgumentException e)
            {
                // ArgumentException is recorded under the "Planning" key, the same key the
                // planning actions use, and returned as 400.
                ModelState.AddModelError("Planning", e);

                return BadRequest(ModelState);
            }
            catch (UnauthorizedAccessException)
            {
                return StatusCode(HttpStatusCode.Forbidden);
            }

            if (planningTimeSpan == null)
            {
                return NotFound();
            }
            else
            {
                return Ok(planningTimeSpan);
            }
        }
        /// <summary>
        /// Create or replace a planningTimeSpan
        /// </summary>
        [Description("Create or replace a planningTimeSpan")]
        [SwaggerTag("Admin:Plannings")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(PlanningTimeSpan), Description = "Link between planning and planningTimeSpan replaced successfully")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(PlanningTimeSpan), Description = "Link between planning and planningTimeSpan created successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Planning or time span not found")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(System.Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        [Route("plannings/{planningId}/timespans/{planningTimeSpanId}")]
        public IHttpActionResult PutPlanningTimeSpanCreateOrReplace([Description("Unique identifier of the planning")]string planningId,
            [Description("Unique identifier of the planningTimeSpan")]string planningTimeSpanId,
            [Description("Data specifying the properties to update"), FromBody]PlanningTimeSpanCreationData data,
            [Description("Related transaction")][DefaultValue(null)]string transactionId = null)
        {
            // Both planningId and planningTimeSpanId reach the API here. The other time-span
            // writes pass only the time-span id.
            IAdminApi api = GetAdminApi();
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            if (data == null)
            {
                return InternalServerError();
            }

            // exists is set only if the API invokes the callback. When it stays false, a non-null
            // result is answered as a new creation with 201.
            bool exists = false;
            PlanningTimeSpan planningTimeSpan = null;

            try
            {
                // The callback stores whether f was non-null and returns true unconditionally.
                planningTimeSpan = api.CreateOrReplacePlanningTimeSpan(this.User.Identity.Name, transactionId, planningId, planningTimeSpanId, data, f =>
                    {
                        exists = (f != null);

                        return true;
                    }
                );
            }
            catch (ArgumentException e)
            {
                ModelState.AddModelError("Planning", e);

                return BadRequest(ModelState);
            }
            catch (UnauthorizedAccessException)
            {
                return StatusCode(HttpStatusCode.Forbidden);
            }

            // The null check comes first, so a null result gives 404 regardless of exists. After
            // that, exists picks 200 for a replace and otherwise 201. Example: PUT
            // plannings/p1/timespans/t1 with t1 already present yields 200. With t1 absent, it
            // yields 201 and a Location from AdminControllerGetPlanningTimeSpan.
            if (planningTimeSpan == null)
            {
                return NotFound();
            }
            else if (exists)
            {
                return Ok(planningTimeSpan);
            }
            else
            {
                // The Location is filled from the planningId and planningTimeSpanId the client
                // sent in the URL, not from the returned object. Both values are needed to fill
                // that named route's template.
                return CreatedAtRoute("AdminControllerGetPlanningTimeSpan", new { planningId = planningId, planningTimeSpanId = planningTimeSpanId }, planningTimeSpan);
            }
        }

        /// <summary>
        /// Remove a planningTimeSpan
        /// </summary>
        [Description("Remove a planningTimeSpan")]
        [SwaggerTag("Admin:Plannings")]
        [SwaggerResponse(HttpStatusCode.NoContent, Description = "Link between planning and planningTimeSpan removed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Planning or time span not found")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(System.Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        [Route("plannings/{planningId}/timespans/{planningTimeSpanId}")]
        public IHttpActionResult DeletePlanningTimeSpan([Description("Unique identifier of the planningTimeSpan")]string planningTimeSpanId,
            [Description("Related transaction")][DefaultValue(null)]string transactionId = null)
        {
            // There is no body here, so no model-state or null guard comes before the API call.
            IAdminApi api = GetAdminApi();
            bool exists = false;
            bool deleted = false;

            try
            {
                // The callback returns true after looking at f. The response depends only on the
                // boolean the API returns.
                deleted = api.DeletePlanningTimeSpan(this.User.Identity.Name, transactionId, planningTimeSpanId, f =>
                {
                    exists = (f != null);

                    return true;
                }
                );
            }
            catch (ArgumentException e)
            {
                ModelState.AddModelError("Planning", e);

                return BadRequest(ModelState);
            }
            catch (UnauthorizedAccessException)
            {
                return StatusCode(HttpStatusCode.Forbidden);
            }

            // true from the API becomes 204 with no content, and false becomes 404.
            if (deleted)
            {
                return StatusCode(HttpStatusCode.NoContent);
            }
            else
            {
                return NotFound();
            }
        }

        #endregion

        #region PlanningSpecialDays

        /// <summary>
        /// Gets the list of planningSpecialDays related to a planning
        /// </summary>
        [Description("Gets the list of planningSpecialDays related to a planning")]
        [SwaggerTag("Admin:Plannings")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Models.List<PlanningSpecialDaySummary>), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Planning not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(System.Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [Route("plannings/{planningId}/specialdays")]
        public IHttpActionResult GetPlanningSpecialDaysList([Description("Unique identifier of the planning")]string planningId,
            [Description("Specifies if outdated value are accepted.")][DefaultValue(false)]bool allowOutdated = false)
        {
            // The same null-versus-empty rule as the time-span list applies: null is 404, and an
            // empty sequence is 200 with an empty Models.List.
            IAdminApi api = GetAdminApi();
            // allowOutdated is forwarded unchanged to the API along with the planning id.
            IEnumerable<PlanningSpecialDaySummary> specialDays = api.GetPlanningSpecialDaysList(this.User.Identity.Name, planningId, allowOutdated);

            if (specialDays == null)
            {
                return NotFound();
            }
            else
            {
                return Ok(new Models.List<PlanningSpecialDaySummary>(specialDays));
            }
        }

        /// <summary>
        /// Gets details about a planningSpecialDay
        /// </summary>
        [Description("Gets details about a planningSpecialDay")]
        [SwaggerTag("Admin:Plannings")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(PlanningSpecialDay), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Planning or time span not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(System.Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [Route("plannings/{planningId}/specialdays/{planningSpecialDayId}", Name = "AdminControllerGetPlanningSpecialDay")]
        public IHttpActionResult GetPlanningSpecialDay([Description("Unique identifier of the planningSpecialDay")]string planningSpecialDayId,
            [Description("Specifies if outdated value are accepted.")][DefaultValue(false)]bool allowOutdated = false)
        {
            IAdminApi api = GetAdminApi();
            // Only planningSpecialDayId and allowOutdated are passed to the API. The planningId
            // route segment is not bound by this action.
            PlanningSpecialDay specialDay = api.GetPlanningSpecialDay(this.User.Identity.Name, planningSpecialDayId, allowOutdated);

            // A null result is reported as 404, and any returned special day as 200.
            if (specialDay == null)
            {
                return NotFound();
            }
            else
            {
                return Ok(specialDay);
            }
        }
        #endregion
    }
}
