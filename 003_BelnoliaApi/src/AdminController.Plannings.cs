/*
 * Admin endpoints that update, create or replace, and remove the special days of a planning. Each
 * forwards the caller's identity name and an optional transaction id to the admin API from
 * GetAdminApi. The update and create-or-replace actions get the API first, then reject invalid
 * model state with 400 and a missing body with 500 before calling the API with a callback. Every
 * action turns ArgumentException into 400, with the error stored under the Planning key, and
 * UnauthorizedAccessException into 403. A successful call's status comes from the API's return
 * value, and for create-or-replace also from an exists flag the callback sets.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Web.Http;

using Belnolia.Api.Core;
using Belnolia.Api.Admin;
using Belnolia.Api.Admin.Models;
using Belnolia.Api.Annotations;

namespace Belnolia.Api
{
    public partial class AdminController : ApiController, IApiInterface, IApiUriBuilder
    {
        /// <summary>
        /// Updates one special day addressed by planningSpecialDayId. The callback returns true
        /// without recording anything, so not-found is judged only from a null return.
        /// </summary>
        [Route("plannings/{planningId}/specialdays/{planningSpecialDayId}")]
        [SwaggerTag("Admin:Plannings")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(PlanningSpecialDay), Description = "Link between planning and planningSpecialDay updated successfully")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(PlanningSpecialDay), Description = "Link between planning and planningSpecialDay created successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Planning or time span not found")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        [Description("Update a planningSpecialDay")]
        public IHttpActionResult PostPlanningSpecialDayUpdate([Description("Unique identifier of the planningSpecialDay")]string planningSpecialDayId, [FromBody, Description("Data specifying the properties to update")]PlanningSpecialDayData data, [Description("Related transaction"), DefaultValue(null)] string transactionId = null)
        {
            // The API is obtained before validation, unlike in the phone actions, so GetAdminApi
            // runs even for requests that end in 400 or 500.
            IAdminApi adminApi = GetAdminApi();
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            if (data == null)
                return InternalServerError();

            PlanningSpecialDay planningSpecialDay = null;
            try
            {
                planningSpecialDay = adminApi.UpdatePlanningSpecialDay(User.Identity.Name, transactionId, planningSpecialDayId, data,
                    p =>
                    {
                        return true;
                    });
            }
            catch (ArgumentException e)
            {
                // Errors go under the Planning key rather than a special-day key, so clients
                // reading ModelState find them there.
                ModelState.AddModelError("Planning", e);
                return BadRequest(ModelState);
            }
            catch (UnauthorizedAccessException)
            {
                return StatusCode(HttpStatusCode.Forbidden);
            }

            // A null return from the API is the only case that maps to 404 here.
            if (planningSpecialDay == null)
                return NotFound();

            return Ok(planningSpecialDay);
        }

        /// <summary>
        /// Creates or replaces the special day at the given planning and special-day ids, passing
        /// both route ids to the API together.
        /// </summary>
        [Route("plannings/{planningId}/specialdays/{planningSpecialDayId}")]
        [SwaggerTag("Admin:Plannings")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(PlanningSpecialDay), Description = "Link between planning and planningSpecialDay replaced successfully")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(PlanningSpecialDay), Description = "Link between planning and planningSpecialDay created successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Planning or time span not found")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        [Description("Create or replace a planningSpecialDay")]
        public IHttpActionResult PutPlanningSpecialDayCreateOrReplace([Description("Unique identifier of the planning")] string planningId, [Description("Unique identifier of the planningSpecialDay")]string planningSpecialDayId, [FromBody, Description("Data specifying the properties to update")]PlanningSpecialDayCreationData data, [Description("Related transaction"), DefaultValue(null)] string transactionId = null)
        {
            IAdminApi adminApi = GetAdminApi();
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            if (data == null)
                return InternalServerError();

            // exists becomes true only if the API calls back with a non-null existing special day.
            bool exists = false;
            PlanningSpecialDay planningSpecialDay = null;
            try
            {
                planningSpecialDay = adminApi.CreateOrReplacePlanningSpecialDay(User.Identity.Name, transactionId, planningId, planningSpecialDayId, data,
                    p =>
                    {
                        exists = (p != null);
                        return true;
                    });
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

            // The null check comes first, so a null result gives 404 even if the callback set
            // exists.
            if (planningSpecialDay == null)
                return NotFound();

            // Example: replacing an existing special day calls back with it, so exists is true and
            // the result is 200. Creating a new one leaves exists false and yields 201.
            if (exists)
                return Ok(planningSpecialDay);

            // Unlike the phone create, the Location is built from the route ids the client
            // supplied. It uses the route name AdminControllerGetPlanningSpecialDay, which must
            // match a read action's Name for link generation to succeed.
            return CreatedAtRoute("AdminControllerGetPlanningSpecialDay", new { planningId = planningId, planningSpecialDayId = planningSpecialDayId }, planningSpecialDay);
        }

        /// <summary>
        /// Removes one special day; no body is read and ModelState is not checked.
        /// </summary>
        [Route("plannings/{planningId}/specialdays/{planningSpecialDayId}")]
        [SwaggerTag("Admin:Plannings")]
        [SwaggerResponse(HttpStatusCode.NoContent, Description = "Link between planning and planningSpecialDay removed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Planning or time span not found")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        [Description("Remove a planningSpecialDay")]
        public IHttpActionResult DeletePlanningSpecialDay([Description("Unique identifier of the planningSpecialDay")]string planningSpecialDayId, [Description("Related transaction"), DefaultValue(null)] string transactionId = null)
        {
            IAdminApi adminApi = GetAdminApi();
            bool exists = false;
            bool deleted = false;
            try
            {
                deleted = adminApi.DeletePlanningSpecialDay(User.Identity.Name, transactionId, planningSpecialDayId,
                    p =>
                    {
                        exists = (p != null);
                        return true;
                    });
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

            // The boolean returned by DeletePlanningSpecialDay alone picks 204 over 404.
            if (deleted)
                return StatusCode(HttpStatusCode.NoContent);

            return NotFound();
        }
    }
}
