/*
 * Admin HTTP actions that create, update, create-or-replace and delete plannings, each passing the
 * caller's identity name and an optional transaction id to the IAdminApi returned by GetAdminApi.
 * Every action that takes a body checks it first: invalid model state gets 400 and a null body
 * gets 500. Exceptions from the API are mapped the same way in every action: ArgumentException
 * becomes 400, recorded in ModelState under the "Planning" key, and UnauthorizedAccessException
 * becomes 403. Update and create-or-replace learn whether the planning already existed through a
 * callback, which lets them choose between 200, 201 and 404. Any non-null body is handed to
 * ApiHelper.RemoveModifiedProperties in a finally block, whichever way the action exits.
 */
using Belnolia.Api.Admin;
using Belnolia.Api.Admin.Models;
using Belnolia.Api.Annotations;
using Belnolia.Api.Core;
using Belnolia.Api.Models;
using System;
using System.ComponentModel;
using System.Net;
using System.Web.Http;

namespace Belnolia.Api
{
    public partial class AdminController
    {
        #region Planning

        /// <summary>
        /// Updates a planning
        /// </summary>
        [Description("Updates a planning")]
        [SwaggerTag("Admin:Plannings")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Planning), Description = "Planning updated successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Planning not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(System.Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        [Route("plannings/{planningId}")]
        public IHttpActionResult PostPlanningUpdate([Description("Unique identifier of the planning")]string planningId, 
            [Description("Data specifying the properties to update"), FromBody]PlanningData data,
            [Description("Related transaction")][DefaultValue(null)]string transactionId = null)
        {
            // The try/finally spans the whole action, so the cleanup in finally runs after early
            // 400/500/403 returns and when an unexpected exception escapes.
            try
            {
                // Validation errors from model binding short-circuit to 400 before any API call is
                // made.
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }
                // An absent body binds to null; this case is answered with 500 rather than 400.
                if (data == null)
                {
                    return InternalServerError();
                }

                // exists stays false unless the callback below runs with a non-null argument; if
                // the API never calls back, the action answers 404.
                bool exists = false;
                IAdminApi api = GetAdminApi();
                Planning planning = null;

                try
                {
                    // The lambda writes its finding into the captured local exists and returns
                    // true unconditionally, so its only effect on this action is recording whether
                    // f was non-null.
                    planning = api.UpdatePlanning(this.User.Identity.Name, transactionId, planningId, data, f =>
                        {
                            exists = (f != null);

                            return true;
                        }
                    );
                }
                catch (ArgumentException e)
                {
                    // The exception object is stored under the "Planning" key and the whole
                    // ModelState is sent back as the 400 body.
                    ModelState.AddModelError("Planning", e);

                    return BadRequest(ModelState);
                }
                catch (UnauthorizedAccessException)
                {
                    // A rights failure from the API becomes 403; this is separate from the 401 the
                    // controller documents for missing authentication.
                    return StatusCode(HttpStatusCode.Forbidden);
                }

                // The response is chosen from the callback flag, not from whether planning is
                // null. Example: an unknown planningId leaves exists false and yields 404 whatever
                // the API returned.
                if (exists)
                {
                    return Ok(planning);
                }
                else
                {
                    return NotFound();
                }
            }
            finally
            {
                // The null check is required because finally also runs after the early null-body
                // return.
                if(data != null)  ApiHelper.RemoveModifiedProperties(data);
            }
        }
        /// <summary>
        /// Creates a planning
        /// </summary>
        [Description("Creates a planning")]
        [SwaggerTag("Admin:Plannings")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(Planning), Description = "Planning created successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(System.Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        [Route("plannings")]
        public IHttpActionResult PostPlanningCreate(
            [Description("Data specifying the properties of the planning to create"), FromBody]PlanningCreationData data,
            [Description("Related transaction")][DefaultValue(null)]string transactionId = null)
        {
            // Same guard, error-mapping and cleanup structure as PostPlanningUpdate, but with no
            // existence callback, since a create has no earlier item to detect.
            try
            {
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }
                if (data == null)
                {
                    return InternalServerError();
                }

                IAdminApi api = GetAdminApi();
                Planning planning = null;

                try
                {
                    // The returned planning supplies the Id used below to build the Location of
                    // the 201 response.
                    planning = api.CreatePlanning(this.User.Identity.Name, transactionId, data);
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

                // Web API resolves the named route AdminControllerGetPlanning, filling planningId
                // from the returned planning's Id. That route name must be registered for the link
                // to be generated.
                return CreatedAtRoute("AdminControllerGetPlanning", new { planningId = planning.Id }, planning);
            }
            finally
            {
                // This cleanup also covers requests that PutPlanningCreate forwards here.
                if (data != null) ApiHelper.RemoveModifiedProperties(data);
            }
        }
        /// <summary>
        /// Create or replaces a planning
        /// </summary>
        [Description("Create or replaces a planning")]
        [SwaggerTag("Admin:Plannings")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Planning), Description = "Planning replaced successfully")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(Planning), Description = "Planning created successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(System.Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        [Route("plannings/{planningId}")]
        public IHttpActionResult PutPlanningCreateOrReplace([Description("Unique identifier of the planning")]string planningId,
            [Description("Data specifying the properties of the planning to create or replace"), FromBody]PlanningCreationData data,
            [Description("Related transaction")][DefaultValue(null)]string transactionId = null)
        {
            try
            {
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }
                if (data == null)
                {
                    return InternalServerError();
                }

                // exists separates the replace outcome (200) from the create outcome (201) below.
                bool exists = false;
                IAdminApi api = GetAdminApi();
                Planning planning = null;

                try
                {
                    // The callback records whether an item for planningId was found and returns
                    // true unconditionally.
                    planning = api.CreateOrReplacePlanning(this.User.Identity.Name, transactionId, planningId, data, (f) =>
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

                // Example: PUT plannings/p1 where p1 already exists sets exists true and returns
                // 200 with the planning. For an unknown p1, exists stays false and the action
                // returns 201 with a Location built from the returned planning's Id.
                if (exists)
                {
                    return Ok(planning);
                }
                else
                {
                    return CreatedAtRoute("AdminControllerGetPlanning", new { planningId = planning.Id }, planning);
                }
            }
            finally
            {
                if (data != null) ApiHelper.RemoveModifiedProperties(data);
            }
        }
        /// <summary>
        /// Creates a planning
        /// </summary>
        [Description("Creates a planning")]
        [SwaggerTag("Admin:Plannings")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(Planning), Description = "Planning created successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(System.Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        [Route("plannings")]
        public IHttpActionResult PutPlanningCreate(
            [Description("Data specifying the properties of the planning to create"), FromBody]PlanningCreationData data,
            [Description("Related transaction")][DefaultValue(null)]string transactionId = null)
        {
            // PUT on the collection route delegates to PostPlanningCreate. It therefore shares
            // that action's validation, error mapping, body cleanup and 201 response.
            return PostPlanningCreate(data, transactionId);
        }
        /// <summary>
        /// Deletes a planning
        /// </summary>
        [Description("Deletes a planning")]
        [SwaggerTag("Admin:Plannings")]
        [SwaggerResponse(HttpStatusCode.NoContent, Description = "Planning deleted successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(System.Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Planning not found")]
        [Route("plannings/{planningId}")]
        public IHttpActionResult DeletePlanning([Description("Unique identifier of the planning")]string planningId,
            [Description("Specifies if related items are affected.")][DefaultValue(false)]bool cascade = false,
            [Description("Related transaction")][DefaultValue(null)]string transactionId = null)
        {
            // Delete takes no body, so there is no model-state or null check and no finally block.
            IAdminApi api = GetAdminApi();
            bool deleted = false;

            try
            {
                // The callback returns true without looking at f. The response depends only on the
                // boolean the API returns, and cascade is passed through unchanged.
                deleted = api.DeletePlanning(this.User.Identity.Name, transactionId, planningId, f =>
                {
                    return true;
                }, cascade);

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
    }
}
