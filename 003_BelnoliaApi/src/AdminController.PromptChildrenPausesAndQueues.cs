/*
 * Exposes prompt-child, pause and queue endpoints that pass each request, along with the caller's
 * User.Identity.Name, to the object returned by GetAdminApi. Read actions answer a null result
 * with 404 and otherwise return 200 with the value. Write actions reject an invalid ModelState
 * with 400. They then call the API inside a try that turns ArgumentException into 400 and
 * UnauthorizedAccessException into 403; any other exception escapes to Web API, which answers 500.
 * Several writes pass a callback whose flag chooses 200, 201 or 404, and pause writes clean up the
 * request body in a finally block.
 */
using System;
using System.Net;
using System.ComponentModel;
using System.Web.Http;
using Belnolia.Api.Core;
using Belnolia.Api.Admin;
using Belnolia.Api.Admin.Models;
using Belnolia.Api.Models;
using Belnolia.Api.Annotations;

namespace Belnolia.Api
{
    /// <summary>
    /// Controller for Admin API.
    /// </summary>
    public partial class AdminController : ApiController, IApiInterface, IApiUriBuilder
    {
		#region Prompts

        /// <summary>
        /// Gets details on a prompt
        /// </summary>
        /// <param name="promptId">The prompt's id.</param>
        /// <param name="childId">The child's id.</param>
        /// <param name="allowOutdated">Specifies if outdated value are accepted.</param>
        /// <returns>200:OK;404:NotFound;500:InternalServerError</returns>
        [Route("prompts/{promptId}/children/{childId}", Name = "AdminControllerGetPromptChild")]
        [Description("Gets details on a prompt child")]
        [SwaggerTag(@"Admin:Prompts")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Prompt), Description = @"Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Prompt or child not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
		
        public IHttpActionResult GetPromptChild([Description(@"Unique identifier of the prompt")] string promptId, [Description(@"Unique identifier of the child")] string childId, [DefaultValue(false)] bool allowOutdated = false)
        {
            // Both ids and allowOutdated go to the API without being checked here, so the API's
            // null result is the only not-found signal this action gets.
            var resp = GetAdminApi().GetPromptChild(User.Identity.Name, promptId, childId, allowOutdated);
            if (resp == null)
            {
                // A null result covers both a missing prompt and a missing child, since the API
                // reports no difference between them to this action.
                return NotFound();
            }

            // The prompt is returned as given by the API, and Web API serializes it into the 200
            // body.
            return Ok(resp);
        }

        /// <summary>
        /// Updates a prompt child
        /// </summary>
        /// <param name="promptId">The prompt's id.</param>
        /// <param name="childId">The child's id.</param>
        /// <param name="data">The prompt.</param>
        /// <param name="transactionId">Related transaction</param>
        /// <returns>200:OK;400:BadRequest;404:NotFound;403:Forbidden;500:InternalServerError;401:Unauthorized</returns>
        [Route("prompts/{promptId}/children/{childId}")]
        [Description("Create or update a prompt child")]
        [SwaggerTag(@"Admin:Prompts")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Prompt), Description = "Prompt child updated successfully")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(Prompt), Description = "Prompt child created successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Prompt or prompt child not found")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
        
        public IHttpActionResult PostPromptChildUpdate([Description(@"Unique identifier of the prompt")] string promptId, [Description(@"Unique identifier of the child")] string childId, [Description(@"Data specifying the properties to update"), FromBody] PromptData data, [Description(@"Related transaction"), DefaultValue(null)] string transactionId = null)
        {
            // Web API fills ModelState while binding the route values and the FromBody PromptData,
            // before the action body runs, so the check below sees binding and validation errors
            // even though the API is fetched first.
            var api = GetAdminApi();

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            if (data == null)
            {
                return InternalServerError();
            }

            // resp is declared outside the try so it can be used after the catch blocks, which
            // return early on failure.
            Prompt resp = null;
            try
            {
                // The predicate t => true returns true whatever it receives, so this action adds
                // no condition of its own on the child being updated.
                resp = api.UpdatePromptChild(User.Identity.Name, transactionId, promptId, childId, data, t => true);
            }
            catch (System.ArgumentException ex)
            {
                // The exception is added to ModelState under the key "Queue" and sent back as the
                // 400 body, so the client sees its message under that key.
                ModelState.AddModelError("Queue", ex);
                return BadRequest(ModelState);
            }
            catch (System.UnauthorizedAccessException)
            {
                // A rights failure becomes a bare 403, and the exception's details are not passed
                // to the client.
                return StatusCode(HttpStatusCode.Forbidden);
            }
            
            // A null result from the update is answered as prompt or child not found.
            if (resp == null)
            {
                return NotFound();
            }

            // A returned prompt with no Parent is answered with a redirect to the top-level prompt
            // route, using childId as promptId; for example, an update through
            // prompts/a/children/b that leaves b without a parent redirects to the
            // AdminControllerGetPrompt route for b.
            if (resp.Parent == null)
            {
                return RedirectToRoute(@"AdminControllerGetPrompt", new { promptId = childId });
            }

            // The route's promptId is compared with resp.Parent.Id using string.Equals, which is
            // ordinal and case-sensitive. If the child now sits under prompt c while the route
            // named a, the client is redirected to prompts/c/children/{childId} instead of getting
            // 200.
            if (!promptId.Equals(resp.Parent.Id))
            {
                return RedirectToRoute(@"AdminControllerGetPromptChild", new { promptId = resp.Parent.Id, childId = childId });
            }

            // Reached only when the child still belongs to the prompt named in the route, so the
            // returned body matches the URL the client used.
            return Ok(resp);
        }


        /// <summary>
        /// Create or replace a prompt
        /// </summary>
        /// <param name="promptId">The prompt's id.</param>
        /// <param name="childId">The child's id.</param>
        /// <param name="data">The prompt.</param>
        /// <param name="transactionId">Related transaction</param>
        /// <returns>200:OK;201:Created;400:BadRequest;403:Forbidden;401:Unauthorized;404:NotFound;500:InternalServerError</returns>
        [Route("prompts/{promptId}/children/{childId}")]
        [Description("Create or replace a prompt child")]
        [SwaggerTag(@"Admin:Prompts")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Prompt), Description = "Prompt child replaced successfully")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(Prompt), Description = "Prompt child created successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Prompt or prompt child not found")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PutPromptChildCreateOrReplace([Description(@"Unique identifier of the prompt")] string promptId, [Description(@"Unique identifier of the child")] string childId, [Description(@"Data specifying the properties to update"), FromBody] PromptCreationData data, [Description(@"Related transaction"), DefaultValue(null)] string transactionId = null)
        {
            // The flow matches the update action, except that the callback below records whether
            // the child existed and that flag chooses between replace and create responses.
            var api = GetAdminApi();

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            if (data == null)
            {
                return InternalServerError();
            }

            // exists starts false, so the create path (201) is the default unless the API hands
            // the callback a non-null value.
            bool exists = false;
            Prompt resp = null;

            // When the body names no parent, the route's promptId is written into the bound body
            // as parent, so PUT prompts/a/children/b places b under a by default. An explicit
            // Parent in the body is kept and may differ from the route.
            if (!data.Parent.HasValue)
                data.Parent = new Identifier { Id = promptId };

            try
            {
                // The callback sets exists when the value it is given is non-null and always
                // returns true, so it never blocks the operation. exists stays false unless the
                // API calls it with a non-null value.
                resp = api.CreateOrReplacePromptChild(User.Identity.Name, transactionId, promptId, childId, data, a => { exists = a != null; return true; });
            }
            catch (System.ArgumentException ex)
            {
                // ArgumentException from the API is added under the key "Prompt" and returned as a
                // 400 with the ModelState body.
                ModelState.AddModelError("Prompt", ex);
                return BadRequest(ModelState);
            }
            catch (System.UnauthorizedAccessException)
            {
                return StatusCode(HttpStatusCode.Forbidden);
            }

            // A null result is treated as not found, whether or not the callback ran.
            if (resp == null)
            {
                return NotFound();
            }

            // On replace, the parent can differ from the route when the body's Parent overrode
            // promptId. In that case the client is redirected to the child under resp.Parent.Id;
            // otherwise it gets 200 with the prompt.
            if (exists)
            {
                if (!promptId.Equals(resp.Parent.Id))
                {
                    return RedirectToRoute(@"AdminControllerGetPromptChild", new { promptId = resp.Parent.Id, childId = childId });
                }

                return Ok(resp);
            }

            // On create, 201's Location header is built from the AdminControllerGetPromptChild
            // route using the route's promptId and childId, not resp.Parent.Id, and the new prompt
            // is the body.
            return CreatedAtRoute(@"AdminControllerGetPromptChild", new { promptId = promptId, childId = childId }, resp);
        }

        /// <summary>
        /// Remove a prompt
        /// </summary>
        /// <param name="promptId">The prompt's id.</param>
        /// <param name="childId">The child's id.</param>
        /// <param name="transactionId">Related transaction</param>
        /// <returns>200:OK;404:NotFound;403:Forbidden;400:BadRequest;401:Unauthorized;500:InternalServerError</returns>
        [Route("prompts/{promptId}/children/{childId}")]
        [Description("Remove a prompt child")]
        [SwaggerTag(@"Admin:Prompts")]
        [SwaggerResponse(HttpStatusCode.NoContent, null, Description = "Prompt child removed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Prompt or prompt child not found")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult DeletePromptChild([Description(@"Unique identifier of the prompt")] string promptId, [Description(@"Unique identifier of the child")] string childId, [Description(@"Related transaction"), DefaultValue(null)] string transactionId = null)
        {
            // No ModelState check is made here, because the delete has no request body to
            // validate.
            var api = GetAdminApi();

            bool exists = false;
            var res = false;
            try
            {
                // The callback returns true for any value it receives, so the API's bool result
                // alone decides between 204 and 404 below.
                res = api.DeletePromptChild(User.Identity.Name, transactionId, promptId, childId, a => { exists = a != null; return true; });
            }
            catch (System.ArgumentException ex)
            {
                // Invalid arguments from the API come back as 400 with the exception stored under
                // the key "Prompt".
                ModelState.AddModelError("Prompt", ex);
                return BadRequest(ModelState);
            }
            catch (System.UnauthorizedAccessException)
            {
                return StatusCode(HttpStatusCode.Forbidden);
            }

            // A successful delete answers 204 with no body.
            if (res)
            {
                return StatusCode(HttpStatusCode.NoContent);
            }

            // A false result from the API is reported as prompt or child not found.
            return NotFound();
        }

		#endregion

		#region Pauses

        /// <summary>
        /// Gets a list of pauses
        /// </summary>
        /// <param name="fromMarker">Paging marker.</param>
        /// <param name="allowOutdated">Specifies if outdated value are accepted.</param>
        /// <returns>200:OK;500:InternalServerError</returns>
        [Route("pauses")]
        [Description("Gets a list of pauses")]
        [SwaggerTag(@"Admin:Pauses")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(List<PauseSummary>), Description = @"Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
		
        public IHttpActionResult GetPausesList([Description(@"Starting item (allowing pagination)"), DefaultValue(null)] string fromMarker = null, [Description(@"Specifies if outdated value are accepted."), DefaultValue(false)] bool allowOutdated = false)
        {
            // The API receives the user and allowOutdated, and a null result is answered with 404.
            var resp = GetAdminApi().GetPausesList(User.Identity.Name, allowOutdated);
            if (resp == null)
            {
                return NotFound();
            }

            // The List constructor copies the API's sequence into a new List<PauseSummary>, so the
            // 200 body is a concrete list matching the documented response type.
            return Ok(new List<PauseSummary>(resp));
        }

        /// <summary>
        /// Gets detailed information about a pause
        /// </summary>
        /// <param name="pauseId">The pause's id.</param>
        /// <param name="allowOutdated">Specifies if outdated value are accepted.</param>
        /// <returns>200:OK;404:NotFound;500:InternalServerError</returns>
        [Route("pauses/{pauseId}", Name = "AdminControllerGetPause")]
        [Description("Gets detailed information about a pause")]
        [SwaggerTag(@"Admin:Pauses")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Pause), Description = @"Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Pause not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
		
        public IHttpActionResult GetPause([Description(@"Unique identifier of the pause")] string pauseId, [Description(@"Specifies if outdated value are accepted."), DefaultValue(false)] bool allowOutdated = false)
        {
            // A null pause is answered with 404; allowOutdated is passed through unchanged and
            // defaults to false when the query omits it.
            var resp = GetAdminApi().GetPause(User.Identity.Name, pauseId, allowOutdated);
            if (resp == null)
            {
                return NotFound();
            }

            return Ok(resp);
        }

        /// <summary>
        /// Updates a pause
        /// </summary>
        /// <param name="pauseId">The pause's id.</param>
        /// <param name="data">The pause.</param>
        /// <param name="transactionId">Related transaction</param>
        /// <returns>200:OK;400:BadRequest;403:Forbidden;401:Unauthorized;404:NotFound;500:InternalServerError</returns>
        [Route("pauses/{pauseId}")]
        [Description("Updates a pause")]
        [SwaggerTag(@"Admin:Pauses")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Pause), Description = "Pause updated successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Pause not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
		
        public IHttpActionResult PostPauseUpdate([Description(@"Unique identifier of the pause")] string pauseId, [Description(@"Data specifying the properties to update"), FromBody] PauseData data, [Description(@"Related transaction"), DefaultValue(null)] string transactionId = null)
        {
            // The outer try exists only so the finally block runs on every exit: the 400 and 500
            // early returns, the catch returns, the normal returns and any exception that escapes.
            try
            {
                // ModelState already holds the binding and validation results for the FromBody
                // PauseData at this point.
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                if (data == null)
                {
                    return InternalServerError();
                }

                // exists defaults to false, so 404 is the answer unless the API reports an
                // existing pause through the callback.
                var exists = false;
                var api = GetAdminApi();

                Pause resp = null;
                try
                {
                    // The callback stores whether the value it receives is non-null and lets the
                    // update go ahead. The exists flag, not resp, decides the outcome below.
                    resp = api.UpdatePause(User.Identity.Name, transactionId, pauseId, data, a => { exists = a != null; return true; });
                }
                catch (System.ArgumentException ex)
                {
                    // ArgumentException from the API is recorded under the key "Pause" and
                    // returned as 400.
                    ModelState.AddModelError("Pause", ex);
                    return BadRequest(ModelState);
                }
                catch (System.UnauthorizedAccessException)
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }
                
                // Success is judged by exists alone, so a non-null resp still ends in 404 if the
                // callback never saw an existing pause.
                if (exists)
                {
                    return Ok(resp);
                }

                return NotFound();
            }
            finally
            {
                // The null check is needed because binding may leave data null. The result object
                // is already created when this runs, but Web API executes it only after the action
                // returns, and it carries resp rather than data.
                if (data != null)
                    ApiHelper.RemoveModifiedProperties(data);
            }
        }

        /// <summary>
        /// Creates a pause
        /// </summary>
        /// <param name="data">Data specifying the properties of the pause to create.</param>
        /// <param name="transactionId">Related transaction</param>
        /// <returns>201:Created;400:BadRequest;403:Forbidden;401:Unauthorized;500:InternalServerError</returns>
        [Route("pauses")]
        [Description("Creates a pause")]
        [SwaggerTag(@"Admin:Pauses")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(Pause), Description = "Pause created successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
		
        public IHttpActionResult PostPauseCreate([Description(@"Data specifying the properties of the pause to create"), FromBody] PauseCreationData data, [Description(@"Related transaction"), DefaultValue(null)] string transactionId = null)
        {
            // The same try/finally shape as the update action ensures
            // ApiHelper.RemoveModifiedProperties runs on the body after every exit path.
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

                // Creation takes no existence callback, because there is no prior pause to look
                // up; the id comes from the API result.
                var api = GetAdminApi();

                Pause resp = null;
                try
                {
                    // CreatePause receives only the user, the transaction id and the body, so any
                    // pause id must come from the data or be chosen by the API.
                    resp = api.CreatePause(User.Identity.Name, transactionId, data);
                }
                catch (System.ArgumentException ex)
                {
                    ModelState.AddModelError("Pause", ex);
                    return BadRequest(ModelState);
                }
                catch (System.UnauthorizedAccessException)
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }
                // 201's Location header is built from the AdminControllerGetPause route with
                // resp.Id, so the client follows the id the API assigned.
                return CreatedAtRoute(@"AdminControllerGetPause", new { pauseId = resp.Id }, resp);
            }
            finally
            {
                if (data != null)
                    ApiHelper.RemoveModifiedProperties(data);
            }
        }

        /// <summary>
        /// Create or replaces a pause
        /// </summary>
        /// <param name="pauseId">The pause's id.</param>
        /// <param name="data">The pause.</param>
        /// <param name="transactionId">Related transaction</param>
        /// <returns>200:OK;201:Created;400:BadRequest;403:Forbidden;401:Unauthorized;500:InternalServerError</returns>
        [Route("pauses/{pauseId}")]
        [Description("Create or replaces a pause")]
        [SwaggerTag(@"Admin:Pauses")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Pause), Description = "Pause replaced successfully")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(Pause), Description = "Pause created successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
		
        public IHttpActionResult PutPauseCreateOrReplace([Description(@"Unique identifier of the pause")] string pauseId, [Description(@"Data specifying the properties of the pause to create or replace"), FromBody] PauseCreationData data, [Description(@"Related transaction"), DefaultValue(null)] string transactionId = null)
        {
            // The try/finally wraps all exits, as in the other pause writes, so the request body
            // is always passed to ApiHelper.RemoveModifiedProperties.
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

                // exists starts false, so the create response is the default when the API reports
                // no existing pause.
                var exists = false;
                var api = GetAdminApi();

                Pause resp = null;
                try
                {
                    // The callback marks exists when it is given a non-null value and always
                    // returns true. The flag then picks between 200 (replace) and 201 (create).
                    resp = api.CreateOrReplacePause(User.Identity.Name, transactionId, pauseId, data, a => { exists = a != null; return true; });
                }
                catch (System.ArgumentException ex)
                {
                    ModelState.AddModelError("Pause", ex);
                    return BadRequest(ModelState);
                }
                catch (System.UnauthorizedAccessException)
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }

                // A replaced pause is returned with 200 and no Location header.
                if (exists)
                {
                    return Ok(resp);
                }

                // On create, the Location header uses resp.Id from the API result rather than the
                // route's pauseId, so the two can differ if the API chose another id.
                return CreatedAtRoute(@"AdminControllerGetPause", new { pauseId = resp.Id }, resp);
            }
            finally
            {
                if (data != null)
                    ApiHelper.RemoveModifiedProperties(data);
            }
        }

        /// <summary>
        /// Creates a pause
        /// </summary>
        /// <param name="data">Data specifying the properties of the pause to create.</param>
        /// <param name="transactionId">Related transaction</param>
        /// <returns>201:Created;400:BadRequest;403:Forbidden;401:Unauthorized;500:InternalServerError</returns>
        [Route("pauses")]
        [Description("Creates a pause")]
        [SwaggerTag(@"Admin:Pauses")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(Pause), Description = "Pause created successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
		
        public IHttpActionResult PutPauseCreate([Description(@"Data specifying the properties of the pause to create"), FromBody] PauseCreationData data, [Description(@"Related transaction"), DefaultValue(null)] string transactionId = null)
        {
            // Web API maps this Put-prefixed action to HTTP PUT on pauses. It delegates to
            // PostPauseCreate, so PUT and POST share validation, error mapping and the finally
            // cleanup, which runs once inside PostPauseCreate.
            return PostPauseCreate(data, transactionId);
        }

        /// <summary>
        /// Deletes a pause
        /// </summary>
        /// <param name="pauseId">The pause's id.</param>
        /// <param name="cascade">Specifies if related items are affected.</param>
        /// <param name="transactionId">Related transaction</param>
        /// <returns>400:BadRequest;403:Forbidden;401:Unauthorized;500:InternalServerError;404:NotFound</returns>
        [Route("pauses/{pauseId}")]
        [Description("Deletes a pause")]
        [SwaggerTag(@"Admin:Pauses")]
        [SwaggerResponse(HttpStatusCode.NoContent, null, Description = "Pause deleted successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
        [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Pause not found")]
        
        public IHttpActionResult DeletePause([Description(@"Unique identifier of the pause")] string pauseId, [Description(@"Specifies if related items are affected."), DefaultValue(false)] bool cascade = false, [Description(@"Related transaction"), DefaultValue(null)] string transactionId = null)
        {
            // There is no ModelState or body check here, because the delete takes only route and
            // query values.
            var api = GetAdminApi();

            var res = false;
            try
            {
                // The callback a => true lets the delete go ahead whatever it receives. cascade is
                // passed to the API unchanged and defaults to false when the query omits it.
                res = api.DeletePause(User.Identity.Name, transactionId, pauseId, a => true, cascade);
            }
            catch (System.ArgumentException ex)
            {
                // Invalid arguments come back as 400 with the exception stored under the key
                // "Pause".
                ModelState.AddModelError("Pause", ex);
                return BadRequest(ModelState);
            }
            catch (System.UnauthorizedAccessException)
            {
                return StatusCode(HttpStatusCode.Forbidden);
            }
            // A true result gives 204 No Content; false is reported as pause not found.
            if (res)
            {
                return StatusCode(HttpStatusCode.NoContent);
            }

            return NotFound();
        }

		#endregion

		#region Queues

        /// <summary>
        /// Gets a list of queues
        /// </summary>
        /// <param name="fromMarker">Paging marker.</param>
        /// <param name="allowOutdated">Specifies if outdated value are accepted.</param>
        /// <returns>200:OK;500:InternalServerError</returns>
        [Route("queues")]
        [Description("Gets a list of queues")]
        [SwaggerTag(@"Admin:Queues")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(List<QueueSummary>), Description = @"Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
		
        public IHttpActionResult GetQueuesList([Description(@"Starting item (allowing pagination)"), DefaultValue(null)] string fromMarker = null, [Description(@"Specifies if outdated value are accepted."), DefaultValue(false)] bool allowOutdated = false)
        {
            // A null result from the API is answered with 404; allowOutdated is passed through
            // with its default of false.
            var resp = GetAdminApi().GetQueuesList(User.Identity.Name, allowOutdated);
            if (resp == null)
            {
                return NotFound();
            }

            // The API's sequence is copied into a new List<QueueSummary>, so the 200 body is a
            // concrete list matching the documented response type.
            return Ok(new List<QueueSummary>(resp));
        }

        /// <summary>
        /// Gets detailed information about a queue
        /// </summary>
        /// <param name="queueId">The queue's id.</param>
        /// <param name="allowOutdated">Specifies if outdated value are accepted.</param>
        /// <returns>200:OK;404:NotFound;500:InternalServerError</returns>
        [Route("queues/{queueId}", Name = "AdminControllerGetQueue")]
        [Description("Gets detailed information about a queue")]
        [SwaggerTag(@"Admin:Queues")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Queue), Description = @"Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Queue not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
		
        public IHttpActionResult GetQueue([Description(@"Unique identifier of the queue")] string queueId, [Description(@"Specifies if outdated value are accepted."), DefaultValue(false)] bool allowOutdated = false)
        {
            // The queue id and allowOutdated go straight to the API, and its null result is the
            // only not-found signal.
            var resp = GetAdminApi().GetQueue(User.Identity.Name, queueId, allowOutdated);
            if (resp == null)
            {
                return NotFound();
            }

            // The queue is returned unchanged as the 200 body.
            return Ok(resp);
        }

		#endregion
    }
}
