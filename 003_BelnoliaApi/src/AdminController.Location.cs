/*
 * Exposes admin HTTP endpoints for locations and for the transport costs between pairs of
 * locations, as one part of the partial AdminController. Every action gets the admin API through
 * GetAdminApi, passes the caller's User.Identity.Name to it, and turns the result into an HTTP
 * status: null results become 404, ArgumentException becomes 400 with a model error under
 * "Location", and UnauthorizedAccessException becomes 403. Create and replace actions point
 * clients at the new item through route names declared on the two get-by-id actions, so those
 * names must stay in step. The location update, create and replace actions call
 * ApiHelper.RemoveModifiedProperties on the request body in a finally block, so it runs on every
 * exit path.
 */
using System;
using System.Web.Http;
using System.ComponentModel;
using System.Net;
using System.Security.Claims;
using Swag = NSwag.Annotations;
using Belnolia.Api.Admin.Models;
using Belnolia.Api.Annotations;
using Belnolia.Api.Core;
using Belnolia.Api.Models;

namespace Belnolia.Api
{
    public partial class AdminController : IApiInterface
    {
        /// <summary>
        /// Returns 404 only when the admin API yields a null list; an empty list still gives 200
        /// with an empty array.
        /// </summary>
        [Route("locations")]
        [Description("Gets a list of locations")]
        [SwaggerTag("Admin:Locations")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(List<LocationSummary>), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        public IHttpActionResult GetLocationsList([Description("Starting item (allowing pagination)")] string fromMarker = null, bool allowOutdated = false)
        {
            var api = GetAdminApi();
            var list = api.GetLocationsList(User.Identity.Name, allowOutdated);
            if (list == null)
            {
                return NotFound();
            }
            // The result is copied into a concrete List<LocationSummary> before it is handed to
            // Ok, so the response is built from a snapshot of the enumerable the API returned.
            return Ok(new List<LocationSummary>(list));
        }

        /// <summary>
        /// PostLocationCreate and PutLocationCreateOrReplace pass the route name
        /// AdminControllerGetLocation to CreatedAtRoute to build the Location header, so renaming
        /// it breaks those 201 responses.
        /// </summary>
        [Route("locations/{locationId}", Name = "AdminControllerGetLocation")]
        [Description("Gets detailed information about a location")]
        [SwaggerTag("Admin:Locations")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Location), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Location not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        public IHttpActionResult GetLocation([Description("Unique identifier of the location")] string locationId, bool allowOutdated = false)
        {
            var api = GetAdminApi();
            // allowOutdated is passed through unchanged, and a null location from the API is
            // reported as 404.
            var location = api.GetLocation(User.Identity.Name, locationId, allowOutdated);
            if (location == null)
            {
                return NotFound();
            }
            return Ok(location);
        }

        /// <summary>
        /// Applies the body as an update to the location named in the URL; this action answers 200
        /// or 404 and has no 201 path.
        /// </summary>
        [Route("locations/{locationId}")]
        [Description("Updates a location")]
        [SwaggerTag("Admin:Locations")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Location), Description = "Location updated successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Location not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PostLocationUpdate([Description("Unique identifier of the location")] string locationId, [FromBody, Description("Data specifying the properties to update")] LocationData data, [Description("Related transaction")] string transactionId = null)
        {
            // The try/finally wraps every step, including the validation returns, so the body
            // cleanup in the finally block runs even for 400 and 500 responses.
            try
            {
                // Model binding and validation happen before the action runs, so an invalid body
                // is answered with 400 and the ModelState errors before the admin API is called.
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                // A null body that got past the ModelState check is answered with a bare 500
                // status.
                if (data == null)
                {
                    return InternalServerError();
                }

                bool exists = false;
                var api = GetAdminApi();
                Location location = null;
                try
                {
                    // The callback records whether it was handed a non-null value and returns
                    // true; if UpdateLocation never invokes it, exists stays false.
                    location = api.UpdateLocation(User.Identity.Name, transactionId, locationId, data, a => { exists = a != null; return true; });
                }
                catch (ArgumentException error)
                {
                    // The ArgumentException is added to ModelState under the key "Location", so
                    // the 400 response body carries it under that key.
                    this.ModelState.AddModelError("Location", error);
                    return BadRequest(this.ModelState);
                }
                catch (UnauthorizedAccessException)
                {
                    // UnauthorizedAccessException becomes 403 with no body; other exceptions are
                    // not caught here and propagate, though the finally block still runs.
                    return StatusCode(HttpStatusCode.Forbidden);
                }

                // The choice between 200 and 404 rests only on the callback flag, not on whether
                // location is null: a non-null location with exists still false ends in 404.
                if (exists)
                {
                    return Ok(location);
                }

                return NotFound();
            }
            finally
            {
                // This runs after the response object has been built, and on every exit path; the
                // null check is needed because data may be the null body rejected above.
                if (data != null)
                {
                    Belnolia.Api.Admin.ApiHelper.RemoveModifiedProperties(data);
                }
            }
        }

        /// <summary>
        /// Creates a location from the body and answers 201 with a Location header; the id in that
        /// header comes from the created object, not from the request.
        /// </summary>
        [Route("locations")]
        [Description("Creates a location")]
        [SwaggerTag("Admin:Locations")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(Location), Description = "Location created successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PostLocationCreate(
        [FromBody, Description("Data specifying the properties of the location to create")] LocationCreationData data, [Description("Related transaction")] string transactionId = null)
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
                var api = GetAdminApi();
                Location location = null;
                try
                {
                    // No existence callback is passed here, so the possible outcomes are 201, 400,
                    // 403 and 500.
                    location = api.CreateLocation(User.Identity.Name, transactionId, data);
                }
                catch (ArgumentException error)
                {
                    this.ModelState.AddModelError("Location", error);
                    return BadRequest(this.ModelState);
                }
                catch (UnauthorizedAccessException)
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }

                // Uses GetLocation's named route with locationId taken from location.Id; if the
                // API assigns Id "abc", the header points at locations/abc.
                return CreatedAtRoute("AdminControllerGetLocation", new { locationId = location.Id }, location);
            }
            finally
            {
                // The same cleanup as in PostLocationUpdate, also reached when PutLocationCreate
                // delegates here.
                if (data != null)
                {
                    Belnolia.Api.Admin.ApiHelper.RemoveModifiedProperties(data);
                }
            }
        }

        /// <summary>
        /// Creates a location under the id given in the URL or replaces an existing one; the
        /// callback flag tells the two outcomes apart, giving 200 for one and 201 for the other.
        /// </summary>
        [Route("locations/{locationId}")]
        [Description("Create or replaces a location")]
        [SwaggerTag("Admin:Locations")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Location), Description = "Location replaced successfully")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(Location), Description = "Location created successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PutLocationCreateOrReplace([Description("Unique identifier of the location")] string locationId, [FromBody, Description("Data specifying the properties of the location to create or replace")] LocationCreationData data, [Description("Related transaction")] string transactionId = null)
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

                bool exists = false;
                var api = GetAdminApi();
                Location location = null;
                try
                {
                    // exists becomes true only if CreateOrReplaceLocation invokes the callback
                    // with a non-null value.
                    location = api.CreateOrReplaceLocation(User.Identity.Name, transactionId, locationId, data, a => { exists = a != null; return true; });
                }
                catch (ArgumentException error)
                {
                    this.ModelState.AddModelError("Location", error);
                    return BadRequest(this.ModelState);
                }
                catch (UnauthorizedAccessException)
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }

                // When exists is true the response is 200 with the returned location.
                if (exists)
                {
                    return Ok(location);
                }

                // When exists is false the header id comes from the returned location.Id rather
                // than from the locationId route argument.
                return CreatedAtRoute("AdminControllerGetLocation", new { locationId = location.Id }, location);
            }
            finally
            {
                if (data != null)
                {
                    Belnolia.Api.Admin.ApiHelper.RemoveModifiedProperties(data);
                }
            }
        }

        /// <summary>
        /// A PUT on the collection route runs PostLocationCreate, so validation, error mapping, the
        /// 201 response and the finally cleanup are identical for both verbs.
        /// </summary>
        [Route("locations")]
        [Description("Creates a location")]
        [SwaggerTag("Admin:Locations")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(Location), Description = "Location created successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PutLocationCreate([FromBody, Description("Data specifying the properties of the location to create")] LocationCreationData data, [Description("Related transaction")] string transactionId = null) => PostLocationCreate(data, transactionId);

        /// <summary>
        /// Deletes a location and forwards cascade to the admin API; the action takes no body, so
        /// there is no ModelState or null-body check.
        /// </summary>
        [Route("locations/{locationId}")]
        [Description("Deletes a location")]
        [SwaggerTag("Admin:Locations")]
        [SwaggerResponse(HttpStatusCode.NoContent, Description = "Location deleted successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Location not found")]
        public IHttpActionResult DeleteLocation([Description("Unique identifier of the location")] string locationId, [Description("Specifies if related items are affected.")] bool cascade = false, [Description("Related transaction")] string transactionId = null)
        {
            var api = GetAdminApi();
            var deleted = false;
            try
            {
                // The predicate x => true is handed to DeleteLocation unconditionally, and only
                // the boolean result decides between 204 and 404.
                deleted = api.DeleteLocation(User.Identity.Name, transactionId, locationId, x => true, cascade);
            }
            catch (ArgumentException error)
            {
                this.ModelState.AddModelError("Location", error);
                return BadRequest(this.ModelState);
            }
            catch (UnauthorizedAccessException)
            {
                return StatusCode(HttpStatusCode.Forbidden);
            }

            // A true result gives 204 No Content; false gives 404.
            if (deleted)
            {
                return StatusCode(HttpStatusCode.NoContent);
            }
            return NotFound();
        }



        /// <summary>
        /// Lists transport cost summaries for one location; a null list from the API gives 404,
        /// while an empty list gives 200 with an empty array.
        /// </summary>
        [Route("locations/{locationId}/transportcosts")]
        [Description("Gets the list of transport costs related to a location")]
        [SwaggerTag("Admin:Locations")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(List<TransportCostSummary>), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Location not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        public IHttpActionResult GetTransportCostsList([Description("Unique identifier of the location")] string locationId, bool allowOutdated = false)
        {
            var api = GetAdminApi();
            var list = api.GetTransportCostList(User.Identity.Name, locationId, allowOutdated);
            if (list == null)
            {
                return NotFound();
            }
            // Copied into a concrete List<TransportCostSummary>, as in GetLocationsList.
            return Ok(new List<TransportCostSummary>(list));
        }

        /// <summary>
        /// PostTransportCostCreateOrUpdate passes the route name AdminControllerGetTransportCost to
        /// CreatedAtRoute, keyed by both location ids.
        /// </summary>
        [Route("locations/{locationId}/transportcosts/{relatedLocationId}", Name = "AdminControllerGetTransportCost")]
        [Description("Gets details on transport costs between two locations")]
        [SwaggerTag("Admin:Locations")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(TransportCost), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Agent or skill not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        public IHttpActionResult GetTransportCost([Description("Unique identifier of the location")] string locationId, [Description("Unique identifier of the related location")] string relatedLocationId, bool allowOutdated = false)
        {
            var api = GetAdminApi();
            // The ids are passed in route order, locationId first and then relatedLocationId; a
            // null result gives 404.
            var result = api.GetTransportCost(User.Identity.Name, locationId, relatedLocationId, allowOutdated);
            if (result == null)
            {
                return NotFound();
            }
            return Ok(result);
        }

        /// <summary>
        /// Creates or updates the cost entry for an ordered pair of locations; this action has no
        /// try/finally, so RemoveModifiedProperties is not called on its body.
        /// </summary>
        [Route("locations/{locationId}/transportcosts/{relatedLocationId}")]
        [Description("Update transport costs beteween two locations")]
        [SwaggerTag("Admin:Locations")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(TransportCost), Description = "Transport cost between locations updated successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Location not found")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PostTransportCostCreateOrUpdate([Description("Unique identifier of the location")] string locationId, [Description("Unique identifier of the related location")] string relatedLocationId, [FromBody, Description("Data specifying the properties to update")] TransportCostData data, [Description("Related transaction")] string transactionId = null)
        {
            // GetAdminApi is called before the validation checks, so it runs even for requests
            // that end in 400 or 500.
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
            TransportCost item = null;
            try
            {
                // The callback records whether it received a non-null value; together with the
                // returned item, this flag chooses the status below.
                item = api.UpdateTransportCost(User.Identity.Name, transactionId, locationId, relatedLocationId, data, a => { exists = a != null; return true; });
            }
            catch (ArgumentException error)
            {
                // Errors here are also recorded under the "Location" key.
                this.ModelState.AddModelError("Location", error);
                return BadRequest(this.ModelState);
            }
            catch (UnauthorizedAccessException)
            {
                return StatusCode(HttpStatusCode.Forbidden);
            }

            // The null item check comes first and gives 404 whatever the flag holds.
            if (item == null)
            {
                return NotFound();
            }

            // With a non-null item, exists true gives 200 and false gives 201.
            if (exists)
            {
                return Ok(item);
            }

            // The anonymous object's property names fill the named route's template by name; for
            // ids "a" and "b" the header points at locations/a/transportcosts/b.
            return CreatedAtRoute("AdminControllerGetTransportCost", new { locationId, relatedLocationId }, item);
        }



    }
}
