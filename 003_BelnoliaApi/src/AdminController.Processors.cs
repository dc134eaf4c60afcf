/*
 * Admin endpoints that list, read and partially update processors. Each forwards the caller's
 * identity name to the admin API from GetAdminApi and maps the result to an HTTP status code.
 * Reads return 404 when the API returns null. The update first validates model state and the body,
 * then calls the API with a callback whose exists flag picks 200 over 404. It maps
 * ArgumentException to 400 under the Processor key and UnauthorizedAccessException to 403, and
 * hands the body to ApiHelper.RemoveModifiedProperties in a finally block on every exit.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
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
        [Route("processors")]
        [SwaggerTag("Admin:Processors")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Models.List<ProcessorSummary>), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [Description("Gets a list of processors")]
        public IHttpActionResult GetProcessorsList([Description("Starting item (allowing pagination)"), DefaultValue(null)]string fromMarker = null, [DefaultValue(false)]bool allowOutdated = false)
        {
            IEnumerable<ProcessorSummary> results = GetAdminApi().GetProcessorsList(User.Identity.Name, allowOutdated);

            // Only a null sequence maps to 404; an empty one returns 200 with an empty
            // Models.List.
            if (results == null)
                return NotFound();

            return Ok(new Models.List<ProcessorSummary>(results));
        }

        /// <summary>
        /// Naming the route lets other actions link to a single processor by name through
        /// CreatedAtRoute.
        /// </summary>
        [Route("processors/{processorId}", Name = "AdminControllerGetProcessor")]
        [SwaggerTag("Admin:Processors")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Processor), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Processor not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [Description("Gets detailed information about a processor")]
        public IHttpActionResult GetProcessor([Description("Unique identifier of the processor")]string processorId, [DefaultValue(false)]bool allowOutdated = false)
        {
            Processor processor = GetAdminApi().GetProcessor(User.Identity.Name, processorId, allowOutdated);
            // allowOutdated is forwarded unchanged, and a null result means not found.
            if (processor == null)
                return NotFound();

            return Ok(processor);
        }

        [Route("processors/{processorId}")]
        [SwaggerTag("Admin:Processors")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Processor), Description = "Processor updated successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Processor not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        [Description("Updates a processor")]
        public IHttpActionResult PostProcessorUpdate([Description("Unique identifier of the processor")]string processorId, [FromBody, Description("Data specifying the properties to update")]ProcessorData data, [Description("Related transaction"), DefaultValue(null)] string transactionId = null)
        {
            // The outer try makes the finally cleanup run on every path, including the early 400
            // and 500 returns.
            try
            {
                if (!ModelState.IsValid)
                    return BadRequest(ModelState);

                if (data == null)
                    return InternalServerError();

                bool exists = false;
                IAdminApi adminApi = GetAdminApi();
                Processor processor = null;
                try
                {
                    // exists comes from the callback, not from processor, so the response is 404
                    // unless the API invokes the callback with a non-null processor.
                    processor = adminApi.UpdateProcessor(User.Identity.Name, transactionId, processorId, data,
                    p =>
                    {
                        exists = (p != null);
                        return true;
                    });
                }
                catch (ArgumentException e)
                {
                    // The error is stored under the Processor key so the 400 body reports it
                    // against that entity.
                    ModelState.AddModelError("Processor", e);
                    return BadRequest(ModelState);
                }
                catch (UnauthorizedAccessException)
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }

                if (exists)
                    return Ok(processor);

                return NotFound();
            }
            finally
            {
                // The null guard skips the cleanup when the request carried no body.
                if (data != null)
                    ApiHelper.RemoveModifiedProperties(data);
            }
        }
    }
}
