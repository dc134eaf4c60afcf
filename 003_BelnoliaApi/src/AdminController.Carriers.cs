/*
 * Exposes administrative HTTP endpoints for carriers, the links between carriers and resources,
 * answering machine detectors, and the removal of one qualification from an inbound activity. Each
 * action gets a client from GetAdminApi, passes the caller's User.Identity.Name as the first
 * argument, and maps the client's outcome to an HTTP result. An ArgumentException becomes 400 with
 * the message stored in ModelState, and an UnauthorizedAccessException becomes 403. A null result
 * or a false flag becomes 404, and other exceptions propagate. Carrier writes that take a body
 * check ModelState, then call Admin.ApiHelper.RemoveModifiedProperties on that body in a finally
 * block. The PUT actions without an id delegate to their POST counterparts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http;

using Belnolia.Api.Admin;
using Belnolia.Api.Admin.Models;
using Belnolia.Api.Annotations;
using Belnolia.Api.Models;

namespace Belnolia.Api
{
    public partial class AdminController : ApiController, IApiInterface, Admin.IApiUriBuilder
    {
        #region Methods

        /// <summary>
        /// Has no ModelState check, so the route values go straight to the client. The response
        /// depends only on the boolean the client returns, plus the two caught exception types. Any
        /// other exception escapes this action and is left to the framework's error handling.
        /// </summary>
        [Description("Disable a qualification on an activity")]
        [SwaggerTag(@"Admin:Inbound activities")]
        [SwaggerResponse(HttpStatusCode.NoContent, Description = "Qualification disabled on activity")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Campaign, activity or qualification not found")]
        [SwaggerResponse(HttpStatusCode.BadRequest, Type=typeof(Core.InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, Type = typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        [Route("campaigns/{campaignId}/inboundactivities/{activityId}/qualifications/{qualificationId}")]
        public IHttpActionResult DeleteInboundActivityQualification(
            [Description("Unique identifier of the campaign")] string campaignId,
            [Description("Unique identifier of the inbound activity")] string activityId,
            [Description("Unique identifier of the qualification")] string qualificationId,
            [Description("Related transaction")] [DefaultValue(null)] string transactionId = null)
        {
            // Read only after the client call completes without throwing, because both catch
            // blocks return.
            bool success = false;
            var client = GetAdminApi();

            try
            {
                // transactionId defaults to null when the query omits it, and is forwarded
                // unchanged with the three route identifiers.
                success = client.DisableInboundActivityQualification(User.Identity.Name, transactionId, campaignId, activityId, qualificationId);
            }
            catch (ArgumentException ex)
            {
                // The exception is recorded under the key "InboundActivity", so that key names the
                // error in the 400 body.
                ModelState.AddModelError("InboundActivity", ex);
                return BadRequest(ModelState);
            }
            catch (UnauthorizedAccessException)
            {
                // access rights issue
                return StatusCode(HttpStatusCode.Forbidden);
            }

            // true yields 204 with no body. false yields 404 and does not say which of the
            // campaign, activity or qualification was missing.
            if (success)
            {
                return StatusCode(HttpStatusCode.NoContent);
            }
            else
            {
                return NotFound();
            }
        }
        /// <summary>
        /// Carrier listing. The client receives only the caller's name and allowOutdated.
        /// </summary>
        [Description("Gets a list of carriers")]
        [SwaggerTag(@"Admin:Carriers")]
        [SwaggerResponse(HttpStatusCode.OK, Type = typeof(Models.List<CarrierSummary>), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, Type=typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [Route("carriers")]
        public IHttpActionResult GetCarriersList(
            [Description("Starting item (allowing pagination)")]
            [DefaultValue(null)] string fromMarker =null,
            [DefaultValue(false)] bool allowOutdated = false)
        {
            // Only a null sequence maps to 404. An empty sequence is not null, so it produces 200
            // with an empty list.
            IEnumerable<CarrierSummary> results = GetAdminApi().GetCarriersList(User.Identity.Name, allowOutdated);

            if (results == null)
            {
                return NotFound();
            }
            else
            {
                // The sequence is wrapped in Models.List so the body matches the type declared in
                // the OK SwaggerResponse.
                return Ok(new Models.List<CarrierSummary>(results));
            }
        }

        /// <summary>
        /// The route name "AdminControllerGetCarrier" is used by the CreatedAtRoute calls in the
        /// create actions to build their Location header. Renaming it here without updating those
        /// calls breaks them.
        /// </summary>
        [Description("Gets detailed information about a carrier")]
        [SwaggerTag(@"Admin:Carriers")]
        [SwaggerResponse(HttpStatusCode.OK, Type = typeof(Carrier), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Carrier not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, Type = typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [Route("carriers/{carrierId}", Name = "AdminControllerGetCarrier")]
        public IHttpActionResult GetCarrier(
            [Description("Unique identifier of the carrier")] string carrierId,
            [DefaultValue(false)] bool allowOutdated = false)
        {
            // allowOutdated defaults to false when the query omits it, and is passed straight to
            // the client.
            Carrier result = GetAdminApi().GetCarrier(User.Identity.Name, carrierId, allowOutdated);

            // A null carrier is reported as 404. Any non-null carrier is returned with 200.
            if (result == null)
            {
                return NotFound();
            }
            else
            {
                return Ok(result);
            }
        }

        /// <summary>
        /// Updates an existing carrier from a CarrierData body. It shares its route template with
        /// GetCarrier, DeleteCarrier and PutCarrierCreateOrReplace. Web API tells these apart by
        /// the HTTP verb prefix of each action name.
        /// </summary>
        [Description("Updates a carrier")]
        [SwaggerTag(@"Admin:Carriers")]
        [SwaggerResponse(HttpStatusCode.OK, Type = typeof(Carrier), Description = "Carrier updated successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Carrier not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, Type = typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, Type = typeof(Core.InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        [Route("carriers/{carrierId}")]
        public IHttpActionResult PostCarrierUpdate(
            [Description("Unique identifier of the carrier")] string carrierId,
            [FromBody][Description("Data specifying the properties to update")] Api.Admin.Models.CarrierData data,
            [Description("Related transaction")]
            [DefaultValue(null)] string transactionId = null)
        {
            // The outer try/finally makes the RemoveModifiedProperties cleanup run on every exit:
            // 400, 403, 404, 500, 200, or an escaping exception.
            try
            {
                // Binding and validation errors are checked before the null test, so an invalid
                // body yields 400 with the framework's model errors.
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                // A missing body that passed validation yields a bare 500 with no model state. The
                // finally block then skips its cleanup, because data is null.
                if (data == null)
                {
                    return InternalServerError();
                }

                // exists starts false and is set only inside the callback. If UpdateCarrier
                // returns without invoking the callback, the action answers 404 whatever result
                // holds.
                bool exists = false;
                var client = GetAdminApi();
                Carrier result = null;

                try
                {
                    // The callback receives the carrier the client found, or null, and returns
                    // true in every case. Its only effect here is to record whether a carrier
                    // existed.
                    result = client.UpdateCarrier(User.Identity.Name, transactionId, carrierId, data, (existingCarrier) =>
                    {
                        exists = (existingCarrier != null);
                        return true;
                    });
                }
                catch (ArgumentException ex)
                {
                    // Stored under the key "Carrier". Every carrier action in this class uses that
                    // key, including the resource-link actions.
                    ModelState.AddModelError("Carrier", ex);
                    return BadRequest(ModelState);
                }
                catch (UnauthorizedAccessException)
                {
                    // access rights issue
                    return StatusCode(HttpStatusCode.Forbidden);
                }

                // exists decides the status, not result. The client can return a carrier and still
                // get 404 if the callback saw null.
                if (exists)
                {
                    return Ok(result);
                }
                else
                {
                    return NotFound();
                }
            }
            finally
            {
                // The null guard matters because the 500 path above reaches the finally block with
                // data still null.
                if (data != null)
                {
                    // This runs after the return expression has built the IHttpActionResult, since
                    // a finally block executes after the return value is evaluated. The cleanup
                    // therefore acts on data after the client has used it.
                    Admin.ApiHelper.RemoveModifiedProperties(data);
                }
            }
        }

        /// <summary>
        /// Creates a carrier from a CarrierCreationData body. There is no existence callback, so
        /// the only outcomes are 400, 403, 500, an escaping exception, or 201.
        /// </summary>
        [Description("Creates a carrier")]
        [SwaggerTag(@"Admin:Carriers")]
        [SwaggerResponse(HttpStatusCode.Created, Type = typeof(Carrier), Description = "Carrier created successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, Type = typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, Type = typeof(Core.InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        [Route("carriers")]
        public IHttpActionResult PostCarrierCreate(
            [FromBody][Description("Data specifying the properties of the carrier to create")] Api.Admin.Models.CarrierCreationData data,
            [Description("Related transaction")]
            [DefaultValue(null)] string transactionId = null)
        {
            try
            {
                // Same order as the update action: ModelState first, so malformed input yields 400
                // before the null check.
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                if (data == null)
                {
                    // A null body that passed validation yields 500, and the finally guard then
                    // skips the cleanup.
                    return InternalServerError();
                }

                var client = GetAdminApi();
                Carrier result = null;

                try
                {
                    // transactionId is forwarded unchanged. It is null when the query string omits
                    // it.
                    result = client.CreateCarrier(User.Identity.Name, transactionId, data);
                }
                catch (ArgumentException ex)
                {
                    // An ArgumentException from creation, for example a rejected field value,
                    // becomes 400 under the "Carrier" key.
                    ModelState.AddModelError("Carrier", ex);
                    return BadRequest(ModelState);
                }
                catch (UnauthorizedAccessException)
                {
                    // access rights issue
                    return StatusCode(HttpStatusCode.Forbidden);
                }

                // CreateCarrier must return a non-null carrier here, because result.Id is read
                // without a check. The 201 Location header is built from the
                // "AdminControllerGetCarrier" route with carrierId taken from result.Id.
                return CreatedAtRoute("AdminControllerGetCarrier", new { carrierId = result.Id }, result);
            }
            finally
            {
                if (data != null)
                {
                    Admin.ApiHelper.RemoveModifiedProperties(data);
                }
            }
        }

        /// <summary>
        /// Creates or replaces the carrier at carrierId. The client's callback reports whether a
        /// carrier already existed, and that report chooses between 200 and 201.
        /// </summary>
        [Description("Create or replaces a carrier")]
        [SwaggerTag(@"Admin:Carriers")]
        [SwaggerResponse(HttpStatusCode.OK, Type = typeof(Carrier), Description = "Carrier replaced successfully")]
        [SwaggerResponse(HttpStatusCode.Created, Type = typeof(Carrier), Description = "Carrier created successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, Type = typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, Type = typeof(Core.InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        [Route("carriers/{carrierId}")]
        public IHttpActionResult PutCarrierCreateOrReplace(
            [Description("Unique identifier of the carrier")] string carrierId,
            [FromBody][Description("Data specifying the properties of the carrier to create or replace")] Api.Admin.Models.CarrierCreationData data,
            [Description("Related transaction")]
            [DefaultValue(null)] string transactionId = null)
        {
            try
            {
                // Validation precedes the null check, as in the other body-taking carrier actions.
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                if (data == null)
                {
                    // Missing body after successful validation gives 500 without model errors.
                    return InternalServerError();
                }

                // exists is false unless the callback sees a non-null existing carrier. A skipped
                // callback therefore leads to the 201 branch.
                bool exists = false;
                var client = GetAdminApi();
                Carrier result = null;

                try
                {
                    // The callback returns true in every case. It only records whether a carrier
                    // existed before the call.
                    result = client.CreateOrReplaceCarrier(User.Identity.Name, transactionId, carrierId, data, (existingCarrier) =>
                    {
                        exists = (existingCarrier != null);
                        return true;
                    });
                }
                catch (ArgumentException ex)
                {
                    // Invalid arguments from the client become 400 under the "Carrier" key.
                    ModelState.AddModelError("Carrier", ex);
                    return BadRequest(ModelState);
                }
                catch (UnauthorizedAccessException)
                {
                    // access rights issue
                    return StatusCode(HttpStatusCode.Forbidden);
                }

                // Example: for PUT carriers/c1 with no c1 stored, the callback sees null, exists
                // stays false, and the response is 201. For a stored c1, the response is 200 with
                // the replaced carrier.
                if (exists)
                {
                    return Ok(result);
                }
                else
                {
                    // The Location uses result.Id, not the carrierId route value. If the client
                    // assigns a different Id, the header follows the returned carrier.
                    return CreatedAtRoute("AdminControllerGetCarrier", new { carrierId = result.Id }, result);
                }
            }
            finally
            {
                if (data != null)
                {
                    // Runs on every path that reached the try with a non-null body, including
                    // after the 200 or 201 result is built.
                    Admin.ApiHelper.RemoveModifiedProperties(data);
                }
            }
        }

        /// <summary>
        /// PUT on the collection route behaves exactly like POST. It delegates, so it shares the
        /// validation, the 201 response and the finally cleanup.
        /// </summary>
        [Description("Creates a carrier")]
        [SwaggerTag(@"Admin:Carriers")]
        [SwaggerResponse(HttpStatusCode.Created, Type = typeof(Carrier), Description = "Carrier created successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, Type = typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, Type = typeof(Core.InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        [Route("carriers")]
        public IHttpActionResult PutCarrierCreate(
            [FromBody][Description("Data specifying the properties of the carrier to create")] Api.Admin.Models.CarrierCreationData data,
            [Description("Related transaction")]
            [DefaultValue(null)] string transactionId = null)
        {
            // Arguments are passed through unchanged. Any change to PostCarrierCreate's behaviour
            // therefore applies to this verb too.
            return PostCarrierCreate(data, transactionId);
        }

        /// <summary>
        /// Deletes a carrier, optionally with cascade. There is no ModelState check, and the status
        /// comes from the boolean the client returns.
        /// </summary>
        [Description("Deletes a carrier")]
        [SwaggerTag(@"Admin:Carriers")]
        [SwaggerResponse(HttpStatusCode.NoContent, Description = "Carrier deleted successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, Type = typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, Type = typeof(Core.InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Carrier not found")]
        [Route("carriers/{carrierId}")]
        public IHttpActionResult DeleteCarrier(
            [Description("Unique identifier of the carrier")] string carrierId,
            [Description("Specifies if related items are affected.")] [DefaultValue(false)] bool cascade = false,
            [Description("Related transaction")]
            [DefaultValue(null)] string transactionId = null)
        {
            var client = GetAdminApi();
            // Holds the client's return value, not a value set by the callback.
            bool exists = false;

            try
            {
                // The callback returns true for every carrier passed to it and records nothing.
                // cascade is the last argument, after the callback.
                exists = client.DeleteCarrier(User.Identity.Name, transactionId, carrierId, (existingCarrier) =>
                {
                    return true;
                }, cascade);
            }
            catch (ArgumentException ex)
            {
                // An ArgumentException, for example one raised for the cascade setting or the
                // identifier, becomes 400 with the message under "Carrier".
                ModelState.AddModelError("Carrier", ex);
                return BadRequest(ModelState);
            }
            catch (UnauthorizedAccessException)
            {
                // access rights issue
                return StatusCode(HttpStatusCode.Forbidden);
            }

            // true yields 204 with no body. false yields 404.
            if (exists)
            {
                return StatusCode(HttpStatusCode.NoContent);
            }
            else
            {
                return NotFound();
            }
        }

        /// <summary>
        /// Lists resources linked to a carrier. A null sequence is treated as carrier not found.
        /// </summary>
        [Description("Gets the list of resources related to a carrier")]
        [SwaggerTag(@"Admin:Carriers")]
        [SwaggerResponse(HttpStatusCode.OK, Type = typeof(Models.List<CarrierResourceSummary>), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Carrier not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, Type = typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [Route("carriers/{carrierId}/resources")]
        public IHttpActionResult GetCarrierResourcesList(
            [Description("Unique identifier of the carrier")] string carrierId,
            [Description("Specifies if outdated value are accepted.")]
            [DefaultValue(false)] bool allowOutdated = false)
        {
            // allowOutdated is forwarded as given and defaults to false.
            IEnumerable<CarrierResourceSummary> result = GetAdminApi().GetCarrierResourcesList(User.Identity.Name, carrierId, allowOutdated);

            // An empty, non-null sequence is a carrier with no resources, which gives 200 with an
            // empty list rather than 404.
            if (result == null)
            {
                return NotFound();
            }
            else
            {
                // Wrapped in Models.List to match the declared OK response type.
                return Ok(new Models.List<CarrierResourceSummary>(result));
            }
        }

        /// <summary>
        /// The route name "AdminControllerGetCarrierResource" is referenced by
        /// PostCarrierResourceCreate to build its Location header, so it must stay in step with
        /// that call.
        /// </summary>
        [Description("Gets details on a resource carrier link")]
        [SwaggerTag(@"Admin:Carriers")]
        [SwaggerResponse(HttpStatusCode.OK, Type = typeof(CarrierResource), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Resource or carrier not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, Type = typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [Route("carriers/{carrierId}/resources/{resourceId}", Name = "AdminControllerGetCarrierResource")]
        public IHttpActionResult GetCarrierResource(
            [Description("Unique identifier of the carrier")] string carrierId,
            [Description("Unique identifier of the resource")] string resourceId,
            [Description("Specifies if outdated value are accepted.")]
            [DefaultValue(false)] bool allowOutdated = false)
        {
            // A single lookup covers both identifiers, so null cannot distinguish a missing
            // carrier from a missing resource.
            CarrierResource result = GetAdminApi().GetCarrierResource(User.Identity.Name, carrierId, resourceId, allowOutdated);

            if (result == null)
            {
                return NotFound();
            }
            else
            {
                return Ok(result);
            }
        }

        /// <summary>
        /// Links a resource to a carrier. There is no body, so ModelState reflects only the binding
        /// of the route and query values.
        /// </summary>
        [Description("Create a resource carrier link")]
        [SwaggerTag(@"Admin:Carriers")]
        [SwaggerResponse(HttpStatusCode.OK, Type = typeof(CarrierResource), Description = "Link between carrier and resource updated successfully")]
        [SwaggerResponse(HttpStatusCode.Created, Type = typeof(CarrierResource), Description = "Link between carrier and resource created successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Resource or carrier not found")]
        [SwaggerResponse(HttpStatusCode.BadRequest, Type = typeof(Core.InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, Type = typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        [Route("carriers/{carrierId}/resources/{resourceId}")]
        public IHttpActionResult PostCarrierResourceCreate(
            [Description("Unique identifier of the carrier")] string carrierId,
            [Description("Unique identifier of the resource")] string resourceId,
            [Description("Related transaction")][DefaultValue(null)] string transactionId = null)
        {
            // The client is obtained before validation, so it is created even when the request is
            // rejected with 400.
            var client = GetAdminApi();

            // Binding errors on carrierId, resourceId or transactionId give 400 before the client
            // is called.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            CarrierResource result = null;

            try
            {
                // Argument order is the caller's name, transactionId, carrierId, then resourceId.
                result = client.CreateCarrierResource(User.Identity.Name, transactionId, carrierId, resourceId);
            }
            catch (ArgumentException ex)
            {
                ModelState.AddModelError("Carrier", ex);
                return BadRequest(ModelState);
            }
            catch (UnauthorizedAccessException)
            {
                // access rights issue
                return StatusCode(HttpStatusCode.Forbidden);
            }

            // A null link is reported as 404, whether the carrier or the resource was missing.
            if (result == null)
            {
                return NotFound();
            }

            // Any non-null result gives 201. The Location is built from the request's carrierId
            // and resourceId rather than from fields of the returned link.
            return CreatedAtRoute("AdminControllerGetCarrierResource", new { carrierId = carrierId, resourceId = resourceId }, result);
        }

        [Description("Create a resource carrier link")]
        [SwaggerTag(@"Admin:Carriers")]
        [SwaggerResponse(HttpStatusCode.OK, Type = typeof(CarrierResource), Description = "Link between carrier and resource replaced successfully")]
        [SwaggerResponse(HttpStatusCode.Created, Type = typeof(CarrierResource), Description = "Link between carrier and resource created successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Resource or carrier not found")]
        [SwaggerResponse(HttpStatusCode.BadRequest, Type = typeof(Core.InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, Type = typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        [Route("carriers/{carrierId}/resources/{resourceId}")]
        public IHttpActionResult PutCarrierResourceCreate(
            [Description("Unique identifier of the carrier")] string carrierId,
            [Description("Unique identifier of the resource")] string resourceId,
            [Description("Related transaction")][DefaultValue(null)] string transactionId = null)
        {
            // PUT on a link delegates to POST, so both verbs give identical statuses and headers.
            return PostCarrierResourceCreate(carrierId, resourceId, transactionId);
        }

        /// <summary>
        /// Removes a carrier-resource link. The response depends only on the boolean the client
        /// returns.
        /// </summary>
        [Description("Remove the link between a carrier and a resource")]
        [SwaggerTag(@"Admin:Carriers")]
        [SwaggerResponse(HttpStatusCode.NoContent, Description = "Link between carrier and resource removed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Resource or carrier not found")]
        [SwaggerResponse(HttpStatusCode.BadRequest, Type = typeof(Core.InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, Type = typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        [Route("carriers/{carrierId}/resources/{resourceId}")]
        public IHttpActionResult DeleteCarrierResource(
            [Description("Unique identifier of the carrier")] string carrierId,
            [Description("Unique identifier of the resource")] string resourceId,
            [Description("Related transaction")] [DefaultValue(null)] string transactionId = null)
        {
            var client = GetAdminApi();
            bool exists = false;
            // Only success is read when choosing the status. exists is written by the callback but
            // plays no part in the response.
            bool success = false;

            try
            {
                // The callback records whether the client saw an existing item and returns true in
                // every case.
                success = client.DeleteCarrierResource(User.Identity.Name, transactionId, carrierId, resourceId, (existingCarrier) =>
                {
                    exists = (existingCarrier != null);
                    return true;
                });
            }
            catch (ArgumentException ex)
            {
                // Invalid identifiers reported by the client become 400 under the "Carrier" key.
                ModelState.AddModelError("Carrier", ex);
                return BadRequest(ModelState);
            }
            catch (UnauthorizedAccessException)
            {
                // access rights issue
                return StatusCode(HttpStatusCode.Forbidden);
            }

            // true yields 204. false yields 404 whether the carrier, the resource or the link was
            // absent.
            if (success)
            {
                return StatusCode(HttpStatusCode.NoContent);
            }
            else
            {
                return NotFound();
            }
        }

        /// <summary>
        /// Lists answering machine detectors, following the same pattern as the carrier listing:
        /// the caller's name and allowOutdated go to the client.
        /// </summary>
        [Description("Gets a list of answeringMachineDetectors")]
        [SwaggerTag(@"Admin:Answering machine detectors")]
        [SwaggerResponse(HttpStatusCode.OK, Type = typeof(Models.List<AnsweringMachineDetectorSummary>), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, Type=typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [Route("answeringmachinedetectors")]
        public IHttpActionResult GetAnsweringMachineDetectorsList(
            [Description("Starting item (allowing pagination)")]
            [DefaultValue(null)] string fromMarker = null,
            [DefaultValue(false)] bool allowOutdated = false)
        {
            // Only null maps to 404. An empty sequence is returned as 200 with an empty list.
            IEnumerable<AnsweringMachineDetectorSummary> results = GetAdminApi().GetAnsweringMachineDetectorsList(User.Identity.Name, allowOutdated);

            if (results == null)
            {
                return NotFound();
            }
            else
            {
                // Wrapped in Models.List so the body matches the declared OK response type.
                return Ok(new Models.List<AnsweringMachineDetectorSummary>(results));
            }
        }

        #endregion Methods
    }
}
