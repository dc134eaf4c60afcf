/*
 * Routes admin HTTP requests for location-resource links, transactions and users to the object
 * returned by GetAdminApi, passing the caller's User.Identity.Name as the first argument on every
 * call. Read actions turn a null result into 404 Not Found, or into 500 for the two list actions.
 * Write actions take an optional transactionId and map exceptions the same way: an
 * ArgumentException becomes a model error and 400, and an UnauthorizedAccessException becomes 403.
 * Create actions build their Location header from the named GET routes declared here, so route
 * names and placeholder names are coupled across methods. Some PUT actions simply forward to their
 * POST twin.
 */
namespace Belnolia.Api
{
	using Belnolia.Api.Annotations;
	using Belnolia.Api.Admin.Models;
	using Belnolia.Api.Models;
	using Belnolia.Api.Core;
	using System.Web.Http;
	using System;
	using System.ComponentModel;
	using System.Net;
	using System.Net.Http;

	public partial class AdminController : System.Web.Http.ApiController, IApiInterface, Belnolia.Api.Admin.IApiUriBuilder
	{
		/// <summary>
		/// PUT forwards its arguments unchanged to PostTransportCostCreateOrUpdate, so this route
		/// returns exactly the status codes and body that method produces; changing that method
		/// changes both verbs.
		/// </summary>
		[Route("locations/{locationId}/transportcosts/{relatedLocationId}")]
		[Description("Replace transport costs between two locations")]
		[SwaggerTag("Admin:Locations")]
		[SwaggerResponse(HttpStatusCode.OK, typeof(TransportCost), Description = "Transport cost between locations replaced successfully")]
		[SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Location")]
		[SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
		[SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
		public IHttpActionResult PutTransportCostCreateOrReplace([Description("Unique identifier of the location")] string locationId, [Description("Unique identifier of the related location")] string relatedLocationId, [FromBody, Description("Data specifying the properties to update")] TransportCostData data, [Description("Related transaction"), DefaultValue(null)] string transactionId = null) { return PostTransportCostCreateOrUpdate(locationId, relatedLocationId, data, transactionId); }

		/// <summary>
		/// A null from the admin api is read as an unknown location and answered with 404. A
		/// non-null sequence is copied into a new List, so a location with no linked resources
		/// gives 200 with an empty list, not 404.
		/// </summary>
		[Route("locations/{locationId}/resources")]
		[Description("Gets the list of resources related to a location")]
		[SwaggerTag("Admin:Locations")]
		[SwaggerResponse(HttpStatusCode.OK, typeof(List<LocationResourceSummary>), Description = "Operation completed successfully")]
		[SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Location not found")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
		public IHttpActionResult GetLocationResourcesList([Description("Unique identifier of the location")] string locationId, [Description("Specifies if outdated value are accepted."), DefaultValue(false)] bool allowOutdated = false)
		{
			var result = this.GetAdminApi().GetLocationResourcesList(User.Identity.Name, locationId, allowOutdated);
			if (result == null)
				return NotFound();
			return Ok(new List<LocationResourceSummary>(result));
		}

		/// <summary>
		/// The route name is the key CreatedAtRoute uses in PostLocationResourceCreate to build the
		/// Location header; renaming it here without updating that call breaks link creation.
		/// </summary>
		[Route("locations/{locationId}/resources/{resourceId}", Name = "AdminControllerGetLocationResource")]
		[Description("Gets details on a resource location link")]
		[SwaggerTag("Admin:Locations")]
		[SwaggerResponse(HttpStatusCode.OK, typeof(LocationResource), Description = "Operation completed successfully")]
		[SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Resource or location not found")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
		public IHttpActionResult GetLocationResource([Description("Unique identifier of the location")] string locationId, [Description("Unique identifier of the resource")] string resourceId, [Description("Specifies if outdated value are accepted."), DefaultValue(false)] bool allowOutdated = false)
		{
			var result = this.GetAdminApi().GetLocationResource(User.Identity.Name, locationId, resourceId, allowOutdated);
			if (result == null)
				return NotFound();
			return Ok(result);
		}

		/// <summary>
		/// The action takes no request body, so ModelState only reflects binding of the route and
		/// query values. Every successful call goes through CreatedAtRoute and yields 201, never
		/// the 200 listed above.
		/// </summary>
		[Route("locations/{locationId}/resources/{resourceId}")]
		[Description("Create a resource location link")]
		[SwaggerTag("Admin:Locations")]
		[SwaggerResponse(HttpStatusCode.OK, typeof(LocationResource), Description = "Link between location and resource updated successfully")]
		[SwaggerResponse(HttpStatusCode.Created, typeof(LocationResource), Description = "Link between location and resource created successfully")]
		[SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Resource or location not found")]
		[SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
		[SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
		public IHttpActionResult PostLocationResourceCreate([Description("Unique identifier of the location")] string locationId, [Description("Unique identifier of the resource")] string resourceId, [Description("Related transaction"), DefaultValue(null)] string transactionId = null)
		{
			var api = this.GetAdminApi();
			
			// Validation runs before any call to the api, so a binding failure never reaches
			// CreateLocationResource.
			if (!ModelState.IsValid)
				return BadRequest(ModelState);

			LocationResource result = null;
			// Only these two exception types are translated. Any other exception escapes the
			// action and is handled by the framework's unhandled-exception path.
			try {
				result = api.CreateLocationResource(User.Identity.Name, transactionId, locationId, resourceId);
			} catch (ArgumentException ex) {
				// The exception is recorded under the "Location" key whichever argument was
				// rejected, so clients see it there even for a bad resourceId.
				ModelState.AddModelError("Location", ex);
				return BadRequest(ModelState);
			} catch (UnauthorizedAccessException) {
				return StatusCode(HttpStatusCode.Forbidden);
			}

			// Null after a call that did not throw means the location or the resource does not
			// exist.
			if (result == null)
				return NotFound();

			// The anonymous object's property names must match the {locationId} and {resourceId}
			// placeholders of the route named "AdminControllerGetLocationResource". For example,
			// locationId "L1" and resourceId "R9" produce a Location header ending in
			// locations/L1/resources/R9.
			var routeArguments = new { locationId = locationId, resourceId = resourceId };
			return CreatedAtRoute("AdminControllerGetLocationResource", routeArguments, result);
		}

		/// <summary>
		/// PUT forwards to PostLocationResourceCreate and inherits all of its behaviour, including
		/// answering 201 on success.
		/// </summary>
		[Route("locations/{locationId}/resources/{resourceId}")]
		[Description("Create a resource location link")]
		[SwaggerTag("Admin:Locations")]
		[SwaggerResponse(HttpStatusCode.OK, typeof(LocationResource), Description = "Link between location and resource replaced successfully")]
		[SwaggerResponse(HttpStatusCode.Created, typeof(LocationResource), Description = "Link between location and resource created successfully")]
		[SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Resource or location not found")]
		[SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
		[SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
		public IHttpActionResult PutLocationResourceCreate([Description("Unique identifier of the location")] string locationId, [Description("Unique identifier of the resource")] string resourceId, [Description("Related transaction"), DefaultValue(null)] string transactionId = null) { return PostLocationResourceCreate(locationId, resourceId, transactionId); }

		/// <summary>
		/// The DELETE verb is selected by the method-name prefix, so this shares the link route
		/// with the GET, POST and PUT actions above without clashing.
		/// </summary>
		[Route("locations/{locationId}/resources/{resourceId}")]
		[Description("Remove the link between a location and a resource")]
		[SwaggerTag("Admin:Locations")]
		[SwaggerResponse(HttpStatusCode.NoContent, null, Description = "Link between location and resource removed successfully")]
		[SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Resource or location not found")]
		[SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
		[SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
		public IHttpActionResult DeleteLocationResource([Description("Unique identifier of the location")] string locationId, [Description("Unique identifier of the resource")] string resourceId, [Description("Related transaction"), DefaultValue(null)] string transactionId = null)
		{
			var api = this.GetAdminApi();

			bool exists = false;
			bool result = false;
			try {
				// The callback answers true for every value it receives. The HTTP outcome depends
				// only on the bool returned by the api: true gives 204 and false gives 404.
				result = api.DeleteLocationResource(User.Identity.Name, transactionId, locationId, resourceId, (data) => { exists = (data != null); return true; });
			} catch (ArgumentException ex) {
				// As in creation, the error key is "Location" for any rejected argument.
				ModelState.AddModelError("Location", ex);
				return BadRequest(ModelState);
			} catch (UnauthorizedAccessException) {
				return StatusCode(HttpStatusCode.Forbidden);
			}

			if (result)
				return StatusCode(HttpStatusCode.NoContent);
			else
				return NotFound();
		}

		/// <summary>
		/// The list is fetched from the api for the current user name only.
		/// </summary>
		[Route("transactions")]
		[Description("Gets the list of transactions")]
		[SwaggerTag("Admin:Transactions")]
		[SwaggerResponse(HttpStatusCode.OK, typeof(List<TransactionSummary>), Description = "Operation completed successfully")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
		public IHttpActionResult GetTransactionsList([Description("Starting item (allowing pagination)"), DefaultValue(null)] string fromMarker = null)
		{
			var result = this.GetAdminApi().GetTransactionsList(User.Identity.Name);
			// A null list is treated as a server error rather than as not-found, because the route
			// has no parent entity that could be missing.
			if (result == null)
				return InternalServerError();
			return Ok(new List<TransactionSummary>(result));
		}

		/// <summary>
		/// CreatedAtRoute in PostTransactionCreate refers to this route name to build the new
		/// transaction's URI.
		/// </summary>
		[Route("transactions/{transactionId}", Name = "AdminControllerGetTransaction")]
		[Description("Gets detailed information about a transaction")]
		[SwaggerTag("Admin:Transactions")]
		[SwaggerResponse(HttpStatusCode.OK, typeof(Transaction), Description = "Operation completed successfully")]
		[SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Tranaction not found")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
		public IHttpActionResult GetTransaction([Description("Unique identifier of the transaction")] string transactionId)
		{
			var result = this.GetAdminApi().GetTransaction(User.Identity.Name, transactionId);
			if (result == null)
				return NotFound();
			return Ok(result);
		}

		[Route("transactions")]
		[Description("Creates a transaction")]
		[SwaggerTag("Admin:Transactions")]
		[SwaggerResponse(HttpStatusCode.Created, typeof(Transaction), Description = "Transaction created successfully")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
		public IHttpActionResult PostTransactionCreate()
		{
			// The returned transaction's Id fills the {transactionId} placeholder. The result is
			// dereferenced without a null check, so a null from CreateTransaction raises a
			// NullReferenceException and surfaces as a server error.
			var result = this.GetAdminApi().CreateTransaction(User.Identity.Name);
			var routeArguments = new { transactionId = result.Id };
			return CreatedAtRoute("AdminControllerGetTransaction", routeArguments, result);
		}

		/// <summary>
		/// DELETE on a transaction means rollback and PUT means commit. Both share this route and
		/// are told apart only by the HTTP verb.
		/// </summary>
		[Route("transactions/{transactionId}")]
		[Description("Roll back a transaction")]
		[SwaggerTag("Admin:Transactions")]
		[SwaggerResponse(HttpStatusCode.NoContent, null, Description = "Transaction rolled back successfully")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
		public IHttpActionResult DeleteTransaction([Description("Unique identifier of the transaction")] string transactionId)
		{
			// Rollback translates no exceptions, so only the bool result is mapped: true gives 204
			// and false gives 404.
			if (this.GetAdminApi().RollbackTransaction(User.Identity.Name, transactionId))
				return StatusCode(HttpStatusCode.NoContent);
			else
				return NotFound();
		}

		[Route("transactions/{transactionId}")]
		[Description("Commit a transaction")]
		[SwaggerTag("Admin:Transactions")]
		[SwaggerResponse(HttpStatusCode.NoContent, null, Description = "Transaction committed successfully")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
		[SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
		[SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
		public IHttpActionResult PutTransaction([Description("Unique identifier of the transaction")] string transactionId)
		{
			// Commit follows the same pattern as the link and user writes: argument errors go to
			// 400 and permission errors go to 403.
			var api = this.GetAdminApi();

			bool result = false;
			try {
				result = api.CommitTransaction(User.Identity.Name, transactionId);
			} catch (ArgumentException ex) {
				// The error is recorded under the "Transaction" key.
				ModelState.AddModelError("Transaction", ex);
				return BadRequest(ModelState);
			} catch (UnauthorizedAccessException) {
				return StatusCode(HttpStatusCode.Forbidden);
			}

			// A false result from CommitTransaction is reported as 404, the same way rollback
			// reports it.
			if (result)
				return StatusCode(HttpStatusCode.NoContent);
			else
				return NotFound();
		}

		[Route("users")]
		[Description("Gets a list of users")]
		[SwaggerTag("Admin:Users")]
		[SwaggerResponse(HttpStatusCode.OK, typeof(List<UserSummary>), Description = "Operation completed successfully")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
		public IHttpActionResult GetUsersList([Description("Starting item (allowing pagination)"), DefaultValue(null)] string fromMarker = null, [Description("Specifies if outdated value are accepted."), DefaultValue(false)] bool allowOutdated = false)
		{
			// The users list is fetched for the current user name and the allowOutdated flag, with
			// the same null-to-500 rule as the transactions list.
			var result = this.GetAdminApi().GetUsersList(User.Identity.Name, allowOutdated);
			if (result == null)
				return InternalServerError();
			return Ok(new List<UserSummary>(result));
		}

		/// <summary>
		/// CreatedAtRoute in PostUserCreate uses this route name and its {userId} placeholder for
		/// the new user's Location header.
		/// </summary>
		[Route("users/{userId}", Name = "AdminControllerGetUser")]
		[Description("Gets detailed information about a user")]
		[SwaggerTag("Admin:Users")]
		[SwaggerResponse(HttpStatusCode.OK, typeof(User), Description = "Operation completed successfully")]
		[SwaggerResponse(HttpStatusCode.NotFound, null, Description = "User not found")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
		public IHttpActionResult GetUser([Description("Unique identifier of the user")] string userId, [Description("Specifies if outdated value are accepted."), DefaultValue(false)] bool allowOutdated = false)
		{
			// A null result means no such user, or none visible to the caller, and is answered
			// with 404.
			var result = this.GetAdminApi().GetUser(User.Identity.Name, userId, allowOutdated);
			if (result == null)
				return NotFound();
			return Ok(result);
		}

		[Route("users/{userId}")]
		[Description("Updates a user")]
		[SwaggerTag("Admin:Users")]
		[SwaggerResponse(HttpStatusCode.OK, typeof(User), Description = "User updated successfully")]
		[SwaggerResponse(HttpStatusCode.Accepted, typeof(User), Description = "Accepted for further processing")]
		[SwaggerResponse(HttpStatusCode.NotFound, null, Description = "User not found")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
		[SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
		public IHttpActionResult PostUserUpdate([Description("Unique identifier of the user")] string userId, [FromBody, Description("Data specifying the properties to update")] UserData data, [Description("Related transaction"), DefaultValue(null)] string transactionId = null)
		{
			// The outer try/finally makes RemoveModifiedProperties run on every exit from this
			// action, including early returns and exceptions thrown by the api.
			try {
				if (!ModelState.IsValid)
					return BadRequest(ModelState);

				// A missing body is answered with 500 rather than 400. Because data is null on
				// this path, the finally block skips cleanup.
				if (data == null)
					return InternalServerError();
				// Profile is a nullable value type, so its Id cannot be set in place and a new
				// Identifier replaces it. For example, {Id = null, Uri = u} becomes {Id =
				// ExtractId(u), Uri = u}. A profile that already has an Id, or has no Uri, is left
				// unchanged.
				if (data.Profile.HasValue && data.Profile.Value.Id == null && data.Profile.Value.Uri != null)
					data.Profile = new Identifier() { Id = ExtractId(data.Profile.Value.Uri), Uri = data.Profile.Value.Uri };

				// The callback sets this flag when the api hands it a non-null value and always
				// answers true. Without a transaction, the flag alone decides whether the response
				// is 200 or 404.
				bool exists = false;
				var api = this.GetAdminApi();
				User result = null;
				try {
					result = api.UpdateUser(User.Identity.Name, transactionId, userId, data, (val) => { exists = (val != null); return true; });
				} catch (ArgumentException ex) {
					ModelState.AddModelError("User", ex);
					return BadRequest(ModelState);
				} catch (UnauthorizedAccessException) {
					return StatusCode(HttpStatusCode.Forbidden);
				}

				// Inside a transaction the update is answered with 202 and the returned object,
				// even when exists is false. For example, transactionId "t1" with an unknown
				// userId still yields 202.
				if (transactionId == null) {
					if (exists)
						return Ok(result);
					else
						return NotFound();
				}
				else
					return Content(HttpStatusCode.Accepted, result);
			} finally {
				// The null check keeps the helper from receiving a null body when the action
				// returns early at the null-data check.
				if (data != null)
					Admin.ApiHelper.RemoveModifiedProperties(data);
			}
		}

		[Route("users")]
		[Description("Creates a user")]
		[SwaggerTag("Admin:Users")]
		[SwaggerResponse(HttpStatusCode.Created, typeof(User), Description = "User created successfully")]
		[SwaggerResponse(HttpStatusCode.Accepted, typeof(User), Description = "Accepted for further processing")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
		[SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
		public IHttpActionResult PostUserCreate([FromBody, Description("Data specifying the properties of the user to create")] UserCreationData data, [Description("Related transaction"), DefaultValue(null)] string transactionId = null)
		{
			// Creation uses the same outer try/finally as the update action, so the body's
			// modified-property tracking is cleared on every exit.
			try {
				if (!ModelState.IsValid)
					return BadRequest(ModelState);

				if (data == null)
					return InternalServerError();
				// This is the same profile normalisation as in PostUserUpdate: an Id is derived
				// from the Uri only when the Id is missing and a Uri is present.
				if (data.Profile.HasValue && data.Profile.Value.Id == null && data.Profile.Value.Uri != null)
					data.Profile = new Identifier() { Id = ExtractId(data.Profile.Value.Uri), Uri = data.Profile.Value.Uri };

				var api = this.GetAdminApi();
				User result = null;
				try {
					result = api.CreateUser(User.Identity.Name, transactionId, data);
				} catch (ArgumentException ex) {
					// Argument errors are recorded under the "User" key before returning 400.
					ModelState.AddModelError("User", ex);
					return BadRequest(ModelState);
				} catch (UnauthorizedAccessException) {
					return StatusCode(HttpStatusCode.Forbidden);
				}

				// Without a transaction the response is 201, with a Location header built from
				// result.Id. Inside a transaction it is 202 with the returned object and no
				// Location header.
				if (transactionId == null) {
					var routeArguments = new { userId = result.Id };
					return CreatedAtRoute("AdminControllerGetUser", routeArguments, result);
				}
				else
					return Content(HttpStatusCode.Accepted, result);
			} finally {
				if (data != null)
					Admin.ApiHelper.RemoveModifiedProperties(data);
			}
		}
	}
}
