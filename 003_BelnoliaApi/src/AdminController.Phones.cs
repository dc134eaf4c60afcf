/*
 * Exposes admin HTTP endpoints that list, read, create, update, replace and delete phones. Each
 * one forwards the request, with the caller's identity name, to the admin API from GetAdminApi and
 * maps the result and exceptions to HTTP status codes. The write actions share one flow: reject
 * invalid model state with 400, reject a missing body with 500, then call the API inside a try. In
 * that try, ArgumentException becomes 400 with the error stored in ModelState, and
 * UnauthorizedAccessException becomes 403. Where the API takes a callback, a local exists flag set
 * inside it chooses between 200 and 404, or between 200 and 201. Creation responses link to the
 * read action through its route name, and every write that received a body hands it to
 * ApiHelper.RemoveModifiedProperties in a finally block.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Net;
using System.Web.Http;

using Belnolia.Api.Core;
using Belnolia.Api.Admin;
using Belnolia.Api.Admin.Models;
using Belnolia.Api.Models;
using Belnolia.Api.Annotations;
using Newtonsoft.Json;

namespace Belnolia.Api
{
    public partial class AdminController : ApiController, IApiInterface, IApiUriBuilder
    {
        /// <summary>
        /// Lists the phones for the calling user, passing allowOutdated straight through to the
        /// admin API.
        /// </summary>
        [Route("phones")]
        [SwaggerTag("Admin:Phones")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Models.List<PhoneSummary>), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [Description("Gets a list of phones")]
        public IHttpActionResult GetPhonesList([Description("Starting item (allowing pagination)"), DefaultValue(null)]string fromMarker = null, [DefaultValue(false)]bool allowOutdated = false)
        {
            IEnumerable<PhoneSummary> results = GetAdminApi().GetPhonesList(User.Identity.Name, allowOutdated);

            // A null result is the only not-found signal and maps to 404; an empty but non-null
            // sequence passes this check and returns 200 with an empty list.
            if (results == null)
                return NotFound();

            // Wraps the sequence in Models.List so the body matches the OK response type declared
            // in the attributes above.
            return Ok(new Models.List<PhoneSummary>(results));
        }

        /// <summary>
        /// The route name set here is what the create actions below pass to CreatedAtRoute to build
        /// the Location header, so renaming it means changing those calls too.
        /// </summary>
        [Route("phones/{phoneId}", Name = "AdminControllerGetPhone")]
        [SwaggerTag("Admin:Phones")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Phone), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Phone not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [Description("Gets detailed information about a phone")]
        public IHttpActionResult GetPhone([Description("Unique identifier of the phone")]string phoneId, [DefaultValue(false)]bool allowOutdated = false)
        {
            Phone phone = GetAdminApi().GetPhone(User.Identity.Name, phoneId, allowOutdated);
            // Null from the API is the only not-found signal; allowOutdated is forwarded
            // unchanged.
            if (phone == null)
                return NotFound();

            return Ok(phone);
        }

        /// <summary>
        /// Applies a partial update to an existing phone. The outer try makes the finally block
        /// below run on every exit, including the early 400 and 500 returns and any exception not
        /// caught here.
        /// </summary>
        [Route("phones/{phoneId}")]
        [SwaggerTag("Admin:Phones")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Phone), Description = "Phone updated successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Phone not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        [Description("Updates a phone")]
        public IHttpActionResult PostPhoneUpdate([Description("Unique identifier of the phone")]string phoneId, [FromBody, Description("Data specifying the properties to update")]PhoneData data, [Description("Related transaction"), DefaultValue(null)] string transactionId = null)
        {
            try
            {
                // Binding or validation errors on the body stop the request before the admin API
                // is touched.
                if (!ModelState.IsValid)
                    return BadRequest(ModelState);

                // A request with no body leaves data null; it is turned away with 500 before the
                // API call, and the finally guard then skips the cleanup.
                if (data == null)
                    return InternalServerError();

                // exists stays false unless the admin API invokes the callback with a non-null
                // phone, so the response depends on that callback being called.
                bool exists = false;
                IAdminApi adminApi = GetAdminApi();
                Phone phone = null;
                try
                {
                    // The callback records whether a phone was found for phoneId and always
                    // returns true. Its flag, not whether phone is null, is what picks 200 over
                    // 404 below.
                    phone = adminApi.UpdatePhone(User.Identity.Name, transactionId, phoneId, data,
                    p =>
                    {
                        exists = (p != null);
                        return true;
                    });
                }
                catch (ArgumentException e)
                {
                    // The exception is attached to ModelState under the key Phone, so the 400 body
                    // carries it alongside any binding errors.
                    ModelState.AddModelError("Phone", e);
                    return BadRequest(ModelState);
                }
                catch (UnauthorizedAccessException)
                {
                    // A rights failure from the API maps to 403 with no body.
                    return StatusCode(HttpStatusCode.Forbidden);
                }

                // Example: a callback with an existing phone sets exists to true and returns 200
                // with the updated phone. A callback with null, or no callback at all, leaves
                // exists false and returns 404.
                if (exists)
                    return Ok(phone);

                return NotFound();
            }
            finally
            {
                // Runs after the response has been chosen, whether by a return or an exception.
                // The null guard covers the missing-body path.
                if (data != null)
                    ApiHelper.RemoveModifiedProperties(data);
            }
        }

        /// <summary>
        /// Creates a phone from the body with no callback, so a call that returns without throwing
        /// always leads to 201.
        /// </summary>
        [Route("phones")]
        [SwaggerTag("Admin:Phones")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(Phone), Description = "Phone created successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        [Description("Creates a phone")]
        public IHttpActionResult PostPhoneCreate([FromBody, Description("Data specifying the properties of the phone to create")]PhoneCreationData data, [Description("Related transaction"), DefaultValue(null)] string transactionId = null)
        {
            try
            {
                if (!ModelState.IsValid)
                    return BadRequest(ModelState);

                if (data == null)
                    return InternalServerError();

                IAdminApi adminApi = GetAdminApi();
                Phone phone = null;
                try
                {
                    phone = adminApi.CreatePhone(User.Identity.Name, transactionId, data);
                }
                catch (ArgumentException e)
                {
                    // Errors are stored under the key Phone, as in the update action, so clients
                    // find creation and update errors in the same place.
                    ModelState.AddModelError("Phone", e);
                    return BadRequest(ModelState);
                }
                catch (UnauthorizedAccessException)
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }
                // The Id on the phone returned by the API fills phoneId in the route named on
                // GetPhone, forming the Location header of the 201 response.
                return CreatedAtRoute("AdminControllerGetPhone", new { phoneId = phone.Id }, phone);
            }
            finally
            {
                if (data != null)
                    ApiHelper.RemoveModifiedProperties(data);
            }
        }

        /// <summary>
        /// Creates the phone under phoneId, or replaces it if it already exists. It uses the same
        /// validation, error mapping and cleanup as the POST actions.
        /// </summary>
        [Route("phones/{phoneId}")]
        [SwaggerTag("Admin:Phones")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Phone), Description = "Phone replaced successfully")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(Phone), Description = "Phone created successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        [Description("Create or replaces a phone")]
        public IHttpActionResult PutPhoneCreateOrReplace([Description("Unique identifier of the phone")]string phoneId, [FromBody, Description("Data specifying the properties of the phone to create or replace")]PhoneCreationData data, [Description("Related transaction"), DefaultValue(null)] string transactionId = null)
        {
            try
            {
                if (!ModelState.IsValid)
                    return BadRequest(ModelState);

                if (data == null)
                    return InternalServerError();

                // exists tells a replace from a create: it becomes true only when the API calls
                // back with a non-null existing phone.
                bool exists = false;
                IAdminApi adminApi = GetAdminApi();
                Phone phone = null;
                try
                {
                    phone = adminApi.CreateOrReplacePhone(User.Identity.Name, transactionId, phoneId, data,
                    p =>
                    {
                        exists = (p != null);
                        return true;
                    });
                }
                catch (ArgumentException e)
                {
                    ModelState.AddModelError("Phone", e);
                    return BadRequest(ModelState);
                }
                catch (UnauthorizedAccessException)
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }

                // Example: a PUT on an id that already has a phone returns 200 with the
                // replacement. On a fresh id the callback sees null, exists stays false and the
                // response is 201 with a Location header.
                if (exists)
                    return Ok(phone);

                // The Location uses phone.Id from the API result rather than the phoneId from the
                // route.
                return CreatedAtRoute("AdminControllerGetPhone", new { phoneId = phone.Id }, phone);
            }
            finally
            {
                if (data != null)
                    ApiHelper.RemoveModifiedProperties(data);
            }
        }

        [Route("phones")]
        [SwaggerTag("Admin:Phones")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(Phone), Description = "Phone created successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        [Description("Creates a phone")]
        public IHttpActionResult PutPhoneCreate([FromBody, Description("Data specifying the properties of the phone to create")]PhoneCreationData data, [Description("Related transaction"), DefaultValue(null)] string transactionId = null)
        {
            // Delegates to PostPhoneCreate, so a PUT to the collection validates, maps errors and
            // cleans up exactly like a POST.
            return PostPhoneCreate(data, transactionId);
        }

        /// <summary>
        /// Deletes a phone and forwards cascade to the API. Unlike the write actions, it neither
        /// checks ModelState nor binds a body.
        /// </summary>
        [Route("phones/{phoneId}")]
        [SwaggerTag("Admin:Phones")]
        [SwaggerResponse(HttpStatusCode.NoContent, Description = "Phone deleted successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Phone not found")]
        [Description("Deletes a phone")]
        public IHttpActionResult DeletePhone([Description("Unique identifier of the phone")]string phoneId, [Description("Specifies if related items are affected."), DefaultValue(false)] bool cascade = false, [Description("Related transaction"), DefaultValue(null)] string transactionId = null)
        {
            IAdminApi adminApi = GetAdminApi();
            bool deleted = false;
            try
            {
                // The callback accepts every candidate without inspecting it, so the outcome rests
                // only on the boolean that DeletePhone returns.
                deleted = adminApi.DeletePhone(User.Identity.Name, transactionId, phoneId, (p => { return true; }), cascade);
            }
            catch (ArgumentException e)
            {
                ModelState.AddModelError("Phone", e);
                return BadRequest(ModelState);
            }
            catch (UnauthorizedAccessException)
            {
                return StatusCode(HttpStatusCode.Forbidden);
            }

            // true gives 204 with no body; false gives 404.
            if (deleted)
                return StatusCode(HttpStatusCode.NoContent);

            return NotFound();
        }

    }
}
