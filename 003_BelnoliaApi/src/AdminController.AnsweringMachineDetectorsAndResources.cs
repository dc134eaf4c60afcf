/*
 * Exposes answering machine detectors and resources as REST routes on the admin controller. Each
 * action passes the caller's user name, the route id, an optional transaction id and the body to
 * the IAdminApi returned by GetAdminApi, then maps the outcome to an HTTP status. Reads answer 404
 * when the API yields null. Writes check ModelState first, turn ArgumentException into 400 with
 * the exception recorded in ModelState, turn UnauthorizedAccessException into 403, and let any
 * other exception propagate, which Web API reports as 500. Update and create-or-replace learn
 * whether the item existed through a callback that sets a local flag, and that flag picks between
 * 200, 404 and 201.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Web.Http;
using Belnolia.Api.Models;
using Belnolia.Api.Admin;
using Belnolia.Api.Admin.Models;
using Belnolia.Api.Annotations;
using Belnolia.Api.Core;

namespace Belnolia.Api
{
    /// <summary>
    /// Web API controller that offers access to the Admin domain
    /// </summary>
    public partial class AdminController : ApiController, IApiInterface, IApiUriBuilder
    {
		#region AnsweringMachineDetector routes

		/// <summary>
		/// Gets detailed information about a answeringMachineDetector
		/// </summary>
		[Route("answeringmachinedetectors/{answeringMachineDetectorId}", Name = "AdminControllerGetAnsweringMachineDetector")]
		[Description("Gets detailed information about a answeringMachineDetector")]
		[SwaggerTag("Admin:Answering machine detectors")]
		[SwaggerResponse(HttpStatusCode.OK, typeof(AnsweringMachineDetector), Description = "Operation completed successfully")]
		[SwaggerResponse(HttpStatusCode.NotFound, Description = "AnsweringMachineDetector not found")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
		public IHttpActionResult GetAnsweringMachineDetector(
		    [Description("Unique identifier of the answeringMachineDetector")] string answeringMachineDetectorId,
		    [DefaultValue(false)] bool allowOutdated = false)
		{
			// The caller's identity name is passed first, so the admin API decides visibility per
			// user. allowOutdated is forwarded unchanged from the query string and defaults to
			// false.
			var answeringMachineDetector = GetAdminApi().GetAnsweringMachineDetector(User.Identity.Name, answeringMachineDetectorId, allowOutdated);
			// A null result is the only signal this action treats as "not found". An exception
			// from the API is not caught here, so Web API turns it into a 500 rather than a 404.
			if (answeringMachineDetector == null)
                return NotFound();
            return Ok(answeringMachineDetector);
		}

/*----------------------------------------------------------------------------*/

		/// <summary>
		/// Updates a answeringMachineDetector
		/// </summary>
		[Route("answeringmachinedetectors/{answeringMachineDetectorId}")]
		[Description("Updates a answeringMachineDetector")]
		[SwaggerTag("Admin:Answering machine detectors")]
		[SwaggerResponse(HttpStatusCode.OK, typeof(AnsweringMachineDetector), Description = "AnsweringMachineDetector updated successfully")]
		[SwaggerResponse(HttpStatusCode.NotFound, Description = "AnsweringMachineDetector not found")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
		[SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
		public IHttpActionResult PostAnsweringMachineDetectorUpdate(
			[Description("Unique identifier of the answeringMachineDetector")] string answeringMachineDetectorId,
			[FromBody, Description("Data specifying the properties to update")] AnsweringMachineDetectorData data,
			[DefaultValue(null), Description("Related transaction")] string transactionId = null)
		{
			// The try/finally wraps every exit, the early BadRequest and InternalServerError
			// returns included, so the body is always handed to RemoveModifiedProperties before
			// the response leaves.
			try {
				// ModelState already holds any binding or validation errors for the route values
				// and the body by the time the action runs. Checking it first means the API is
				// never called with data that failed validation.
				if (!ModelState.IsValid)
					return BadRequest(ModelState);
				// An absent or unparsable body can bind as null without adding a ModelState error,
				// so it needs its own check. Here it is answered with 500 before any API call.
				if (data == null)
					return InternalServerError();

				// exists starts false and only the callback below can set it. If the API never
				// invokes the callback, the action answers 404 even when a value is returned.
				bool exists = false;
				var api = GetAdminApi();
				AnsweringMachineDetector answeringMachineDetector = null;
				try {
					// The lambda is invoked by the API with the item it found. A non-null argument
					// marks the detector as existing. The lambda returns true unconditionally, so
					// this controller adds no condition of its own to the update.
					answeringMachineDetector = api.UpdateAnsweringMachineDetector(User.Identity.Name, transactionId, answeringMachineDetectorId, data,
						a => { exists = a != null; return true; });
				}
				catch (ArgumentException ae) {
					// The exception object, not just its message, is stored under the key
					// "AnsweringMachineDetector", so the 400 body reports the error under that
					// name.
					ModelState.AddModelError("AnsweringMachineDetector", ae);
					return BadRequest(ModelState);
				}
				catch (UnauthorizedAccessException) {
				    // A rights failure raised by the API becomes 403 with no body, distinct from
				    // the 401 the pipeline produces when the caller is not authenticated.
				    return StatusCode(HttpStatusCode.Forbidden);
				}
				// The status comes from the callback flag, not from the returned object. With
				// exists true the updated detector is returned with 200; otherwise 404.
				if (exists)
					return Ok(answeringMachineDetector);
				return NotFound();
			}
			finally {
				// The null guard is needed because the finally block also runs after the data ==
				// null early return.
				if (data != null)
					ApiHelper.RemoveModifiedProperties(data);
			}
		}

/*----------------------------------------------------------------------------*/

		/// <summary>
		/// Creates a answeringMachineDetector
		/// </summary>
		[Route("answeringmachinedetectors")]
		[Description("Creates a answeringMachineDetector")]
		[SwaggerTag("Admin:Answering machine detectors")]
		[SwaggerResponse(HttpStatusCode.Created, typeof(AnsweringMachineDetector), Description = "AnsweringMachineDetector created successfully")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
		[SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
		public IHttpActionResult PostAnsweringMachineDetectorCreate(
			[FromBody, Description("Data specifying the properties of the answeringMachineDetector to create")] AnsweringMachineDetectorCreationData data,
			[DefaultValue(null), Description("Related transaction")] string transactionId = null)
		{
			// The create flow mirrors the update flow but has no existence callback, so its only
			// success status is 201.
			try {
				if (!ModelState.IsValid)
					return BadRequest(ModelState);
				if (data == null)
					return InternalServerError();

				IAdminApi api = GetAdminApi();
				AnsweringMachineDetector answeringMachineDetector = null;
				try {
					// No id comes from the route here. The identifier of the new detector is
					// whatever the API assigns, and it is read back from the returned object
					// below.
					answeringMachineDetector = api.CreateAnsweringMachineDetector(User.Identity.Name, transactionId, data);
				}
				catch (ArgumentException ae) {
					ModelState.AddModelError("AnsweringMachineDetector", ae);
					return BadRequest(ModelState);
				}
				catch (UnauthorizedAccessException) {
				    return StatusCode(HttpStatusCode.Forbidden);
				}
				// CreatedAtRoute builds the Location header from the route named on
				// GetAnsweringMachineDetector. The anonymous property name must match its
				// {answeringMachineDetectorId} template parameter, or link generation fails. For
				// example, a returned Id of "amd1" yields a Location ending in
				// answeringmachinedetectors/amd1.
				return CreatedAtRoute("AdminControllerGetAnsweringMachineDetector", new { answeringMachineDetectorId = answeringMachineDetector.Id }, answeringMachineDetector);
			}
			finally {
				if (data != null)
					ApiHelper.RemoveModifiedProperties(data);
			}
		}

/*----------------------------------------------------------------------------*/

		/// <summary>
		/// Create or replaces a answeringMachineDetector
		/// </summary>
		[Route("answeringmachinedetectors/{answeringMachineDetectorId}")]
		[Description("Create or replaces a answeringMachineDetector")]
		[SwaggerTag("Admin:Answering machine detectors")]
		[SwaggerResponse(HttpStatusCode.OK, typeof(AnsweringMachineDetector), Description = "AnsweringMachineDetector replaced successfully")]
		[SwaggerResponse(HttpStatusCode.Created, typeof(AnsweringMachineDetector), Description = "AnsweringMachineDetector created successfully")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
		[SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
		public IHttpActionResult PutAnsweringMachineDetectorCreateOrReplace(
		    [Description("Unique identifier of the answeringMachineDetector")] string answeringMachineDetectorId,
		    [FromBody, Description("Data specifying the properties of the answeringMachineDetector to create or replace")] AnsweringMachineDetectorCreationData data,
		    [DefaultValue(null), Description("Related transaction")] string transactionId = null)
		{
			// Uses the same validation, exception mapping and cleanup as update. The difference is
			// that a missing item is created instead of reported as 404.
			try {
				if (!ModelState.IsValid)
					return BadRequest(ModelState);
				if (data == null)
					return InternalServerError();

				bool exists = false;
				var api = GetAdminApi();
				AnsweringMachineDetector answeringMachineDetector = null;
				try {
					// The callback parameter is named e here but plays the same role as in update:
					// a non-null argument means the detector already existed and is being
					// replaced.
					answeringMachineDetector = api.CreateOrReplaceAnsweringMachineDetector(User.Identity.Name, transactionId, answeringMachineDetectorId, data,
						e => { exists = e != null; return true; });
				}
				catch (ArgumentException ae) {
					ModelState.AddModelError("AnsweringMachineDetector", ae);
					return BadRequest(ModelState);
				}
				catch (UnauthorizedAccessException)
				{
				    return StatusCode(HttpStatusCode.Forbidden);
				}
				// exists true means a replacement, answered with 200. Otherwise the item is
				// treated as newly created and answered with 201 plus a Location header.
				if (exists)
					return Ok(answeringMachineDetector);
				// The Location id is taken from the returned object's Id, not from the route
				// parameter.
				return CreatedAtRoute("AdminControllerGetAnsweringMachineDetector", new { answeringMachineDetectorId = answeringMachineDetector.Id }, answeringMachineDetector);
			}
			finally {
				if (data != null)
					ApiHelper.RemoveModifiedProperties(data);
			}
		}

/*----------------------------------------------------------------------------*/

		/// <summary>
		/// Creates a answeringMachineDetector
		/// </summary>
		[Route("answeringmachinedetectors")]
		[Description("Creates a answeringMachineDetector")]
		[SwaggerTag("Admin:Answering machine detectors")]
		[SwaggerResponse(HttpStatusCode.Created, typeof(AnsweringMachineDetector), Description = "AnsweringMachineDetector created successfully")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
		[SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
		public IHttpActionResult PutAnsweringMachineDetectorCreate(
			[FromBody, Description("Data specifying the properties of the answeringMachineDetector to create")] AnsweringMachineDetectorCreationData data,
			[DefaultValue(null), Description("Related transaction")] string transactionId = null)
		{
			// Delegates entirely to the POST create action, so validation, error mapping, cleanup
			// and the 201 response are identical for both verbs.
			return PostAnsweringMachineDetectorCreate(data, transactionId);
		}

/*----------------------------------------------------------------------------*/

		/// <summary>
		/// Deletes a answeringMachineDetector
		/// </summary>
		[Route("answeringmachinedetectors/{answeringMachineDetectorId}")]
		[Description("Deletes a answeringMachineDetector")]
		[SwaggerTag("Admin:Answering machine detectors")]
		[SwaggerResponse(HttpStatusCode.NoContent, Description = "AnsweringMachineDetector deleted successfully")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
		[SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
		[SwaggerResponse(HttpStatusCode.NotFound, Description = "AnsweringMachineDetector not found")]
		public IHttpActionResult DeleteAnsweringMachineDetector(
			[Description("Unique identifier of the answeringMachineDetector")] string answeringMachineDetectorId,
			[Description("Specifies if related items are affected.")] [DefaultValue(false)] bool cascade = false,
			[DefaultValue(null), Description("Related transaction")] string transactionId = null)
		{
			// Delete takes no body, so there is no ModelState check and no finally cleanup here.
			var api = GetAdminApi();
			var exists = false;
			try {
				// The boolean returned by the API is used directly as the existence flag. The
				// filter lambda returns true unconditionally, and cascade is forwarded unchanged
				// with a default of false.
				exists = api.DeleteAnsweringMachineDetector(User.Identity.Name, transactionId, answeringMachineDetectorId, a => { return true; }, cascade);
			}
			catch (ArgumentException ae) {
				ModelState.AddModelError("AnsweringMachineDetector", ae);
				return BadRequest(ModelState);
			}
			catch (UnauthorizedAccessException) {
			    return StatusCode(HttpStatusCode.Forbidden);
			}
			// A true result yields 204 with no body; false yields 404.
			if (exists)
				return StatusCode(HttpStatusCode.NoContent);
			return NotFound();
		}

/*----------------------------------------------------------------------------*/
		#endregion

		#region Resource routes

		/// <summary>
		/// Gets a list of resources
		/// </summary>
		[Route("resources")]
		[Description("Gets a list of resources")]
		[SwaggerTag("Admin:Resources")]
		[SwaggerResponse(HttpStatusCode.OK, typeof(List<ResourceSummary>), Description = "Operation completed successfully")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
		public IHttpActionResult GetResourcesList(
		    [Description("Starting item (allowing pagination)")] [DefaultValue(null)] string fromMarker = null,
		    [DefaultValue(false)] bool allowOutdated = false)
		{
			// Only the user name and allowOutdated are passed to the API.
			var resources = GetAdminApi().GetResourcesList(User.Identity.Name, allowOutdated);
			// A null list from the API is reported as 404, whereas an empty list still gives 200
			// with an empty array.
			if (resources == null)
                return NotFound();
            // The API's enumerable is copied into a new List before serialization.
            return Ok(new List<ResourceSummary>(resources));
		}

/*----------------------------------------------------------------------------*/

		/// <summary>
		/// Gets detailed information about a resource
		/// </summary>
		[Route("resources/{resourceId}", Name = "AdminControllerGetResource")]
		[Description("Gets detailed information about a resource")]
		[SwaggerTag("Admin:Resources")]
		[SwaggerResponse(HttpStatusCode.OK, typeof(Resource), Description = "Operation completed successfully")]
		[SwaggerResponse(HttpStatusCode.NotFound, Description = "Resource not found")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
		public IHttpActionResult GetResource(
		    [Description("Unique identifier of the resource")] string resourceId,
		    [DefaultValue(false)] bool allowOutdated = false)
		{
			// Same lookup pattern as the detector read: the caller's name, the id from the route
			// and allowOutdated are passed through, and a null result yields 404.
			var resource = GetAdminApi().GetResource(User.Identity.Name, resourceId, allowOutdated);
			if (resource == null)
                return NotFound();
            return Ok(resource);
		}

/*----------------------------------------------------------------------------*/

		/// <summary>
		/// Updates a resource
		/// </summary>
		[Route("resources/{resourceId}")]
		[Description("Updates a resource")]
		[SwaggerTag("Admin:Resources")]
		[SwaggerResponse(HttpStatusCode.OK, typeof(Resource), Description = "Resource updated successfully")]
		[SwaggerResponse(HttpStatusCode.NotFound, Description = "Resource not found")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
		[SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
		public IHttpActionResult PostResourceUpdate(
			[Description("Unique identifier of the resource")] string resourceId,
			[FromBody, Description("Data specifying the properties to update")] ResourceData data,
			[DefaultValue(null), Description("Related transaction")] string transactionId = null)
		{
			// Resource update follows the detector update step for step, only with ResourceData
			// and the ModelState key "Resource".
			try {
				if (!ModelState.IsValid)
					return BadRequest(ModelState);
				if (data == null)
					return InternalServerError();

				bool exists = false;
				var api = GetAdminApi();
				Resource resource = null;
				try {
					// The callback sets exists to true only when the API passes a non-null
					// existing resource. The lambda returns true unconditionally.
					resource = api.UpdateResource(User.Identity.Name, transactionId, resourceId, data,
						a => { exists = a != null; return true; });
				}
				catch (ArgumentException ae) {
					ModelState.AddModelError("Resource", ae);
					return BadRequest(ModelState);
				}
				catch (UnauthorizedAccessException) {
				    return StatusCode(HttpStatusCode.Forbidden);
				}
				// A 200 response carries the object returned by UpdateResource; without the
				// callback having set exists, the answer is 404.
				if (exists)
					return Ok(resource);
				return NotFound();
			}
			finally {
				if (data != null)
					ApiHelper.RemoveModifiedProperties(data);
			}
		}

/*----------------------------------------------------------------------------*/

		/// <summary>
		/// Creates a resource
		/// </summary>
		[Route("resources")]
		[Description("Creates a resource")]
		[SwaggerTag("Admin:Resources")]
		[SwaggerResponse(HttpStatusCode.Created, typeof(Resource), Description = "Resource created successfully")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
		[SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
		public IHttpActionResult PostResourceCreate(
			[FromBody, Description("Data specifying the properties of the resource to create")] ResourceCreationData data,
			[DefaultValue(null), Description("Related transaction")] string transactionId = null)
		{
			// Creation wraps the API call in the same try/finally as update, so the body is handed
			// to RemoveModifiedProperties on every return path.
			try {
				if (!ModelState.IsValid)
					return BadRequest(ModelState);
				if (data == null)
					return InternalServerError();

				IAdminApi api = GetAdminApi();
				Resource resource = null;
				try {
					// The new resource's id is assigned by the API, not taken from the request
					// URL.
					resource = api.CreateResource(User.Identity.Name, transactionId, data);
				}
				catch (ArgumentException ae) {
					ModelState.AddModelError("Resource", ae);
					return BadRequest(ModelState);
				}
				catch (UnauthorizedAccessException) {
				    return StatusCode(HttpStatusCode.Forbidden);
				}
				// The route name "AdminControllerGetResource" and the value name resourceId must
				// stay in step with the GetResource route attribute, or the Location link cannot
				// be built.
				return CreatedAtRoute("AdminControllerGetResource", new { resourceId = resource.Id }, resource);
			}
			finally {
				if (data != null)
					ApiHelper.RemoveModifiedProperties(data);
			}
		}

/*----------------------------------------------------------------------------*/

		/// <summary>
		/// Create or replaces a resource
		/// </summary>
		[Route("resources/{resourceId}")]
		[Description("Create or replaces a resource")]
		[SwaggerTag("Admin:Resources")]
		[SwaggerResponse(HttpStatusCode.OK, typeof(Resource), Description = "Resource replaced successfully")]
		[SwaggerResponse(HttpStatusCode.Created, typeof(Resource), Description = "Resource created successfully")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
		[SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
		public IHttpActionResult PutResourceCreateOrReplace(
		    [Description("Unique identifier of the resource")] string resourceId,
		    [FromBody, Description("Data specifying the properties of the resource to create or replace")] ResourceCreationData data,
		    [DefaultValue(null), Description("Related transaction")] string transactionId = null)
		{
			// The PUT create-or-replace takes the id from the URL together with a full
			// ResourceCreationData body.
			try {
				if (!ModelState.IsValid)
					return BadRequest(ModelState);
				if (data == null)
					return InternalServerError();

				bool exists = false;
				var api = GetAdminApi();
				Resource resource = null;
				try {
					// When the callback sees an existing resource, exists becomes true and the
					// call is treated as a replacement.
					resource = api.CreateOrReplaceResource(User.Identity.Name, transactionId, resourceId, data,
						a => { exists = a != null; return true; });
				}
				catch (ArgumentException ae) {
					ModelState.AddModelError("Resource", ae);
					return BadRequest(ModelState);
				}
				catch (UnauthorizedAccessException)
				{
				    return StatusCode(HttpStatusCode.Forbidden);
				}
				// A replacement returns 200 with the resource; otherwise the resource is treated
				// as newly created.
				if (exists)
					return Ok(resource);
				// The 201 Location header uses resource.Id from the API result, not the resourceId
				// route value.
				return CreatedAtRoute("AdminControllerGetResource", new { resourceId = resource.Id }, resource);
			}
			finally {
				if (data != null)
					ApiHelper.RemoveModifiedProperties(data);
			}
		}

/*----------------------------------------------------------------------------*/

		/// <summary>
		/// Creates a resource
		/// </summary>
		[Route("resources")]
		[Description("Creates a resource")]
		[SwaggerTag("Admin:Resources")]
		[SwaggerResponse(HttpStatusCode.Created, typeof(Resource), Description = "Resource created successfully")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
		[SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
		public IHttpActionResult PutResourceCreate(
			[FromBody, Description("Data specifying the properties of the resource to create")] ResourceCreationData data,
			[DefaultValue(null), Description("Related transaction")] string transactionId = null)
		{
			// PUT on the collection route reuses the POST create action unchanged, so both verbs
			// share one implementation.
			return PostResourceCreate(data, transactionId);
		}

/*----------------------------------------------------------------------------*/

		/// <summary>
		/// Deletes a resource
		/// </summary>
		[Route("resources/{resourceId}")]
		[Description("Deletes a resource")]
		[SwaggerTag("Admin:Resources")]
		[SwaggerResponse(HttpStatusCode.NoContent, Description = "Resource deleted successfully")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
		[SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
		[SwaggerResponse(HttpStatusCode.NotFound, Description = "Resource not found")]
		public IHttpActionResult DeleteResource(
			[Description("Unique identifier of the resource")] string resourceId,
			[Description("Specifies if related items are affected.")] [DefaultValue(false)] bool cascade = false,
			[DefaultValue(null), Description("Related transaction")] string transactionId = null)
		{
			var api = GetAdminApi();
			var exists = false;
			try {
				// As with detectors, the returned boolean alone decides between 204 and 404. The
				// lambda accepts every item, and cascade defaults to false.
				exists = api.DeleteResource(User.Identity.Name, transactionId, resourceId, a => { return true; }, cascade);
			}
			catch (ArgumentException ae) {
				ModelState.AddModelError("Resource", ae);
				return BadRequest(ModelState);
			}
			catch (UnauthorizedAccessException) {
			    return StatusCode(HttpStatusCode.Forbidden);
			}
			// 204 signals a successful delete; a false result becomes 404.
			if (exists)
				return StatusCode(HttpStatusCode.NoContent);
			return NotFound();
		}

/*----------------------------------------------------------------------------*/
		#endregion
    }
}
