/*
 * Serves the admin HTTP endpoints for agents and for the links between an agent and its skills and
 * languages, passing each request to the admin API object from GetAdminApi together with the
 * caller's identity name. The write endpoints follow one sequence: check ModelState, reject a null
 * body, then call the API with a callback that records whether an existing item was passed in.
 * After the call, ArgumentException becomes 400 with the error in ModelState,
 * UnauthorizedAccessException becomes 403, and a null or false result becomes 404. A successful
 * write returns 200 when an existing item was seen and 201 otherwise, with a Location taken from a
 * named GET route. The PUT variants forward to the POST or create handler.
 */
using Belnolia.Api.Annotations;
using Belnolia.Api.Core;
using Belnolia.Api.Models;
using System;
using System.Web.Http;
using System.Net;
using System.ComponentModel;
using Belnolia.Api.Admin;
using Belnolia.Api.Admin.Models;

namespace Belnolia.Api
{
    #region Controllers

    /// <summary>
    /// A controller class that handles Admin  requests
    /// </summary>
    public partial class AdminController: ApiController, IApiInterface, IApiUriBuilder
    {
        #region Add or Replace Agent

        /// <summary>
        /// Create or replaces an agent. An agent can only be created related to its user.
        /// </summary>
        /// <param name="agentId">Unique identifier of the agent</param>
        /// <param name="data">Data specifying the properties of the agent to create or replace</param>
        /// <param name="transactionId">Related transaction</param>
        /// <returns>The result of the operation</returns>
        [Route("agents/{agentId}")]
        [Description("Create or replaces an agent. An agent can only be created related to its user.")]
        [SwaggerTag("Admin:Agents")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Agent), Description = "Agent replaced successfully")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(Agent), Description = "Agent created successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PutAgentCreateOrReplace(
            [Description("Unique identifier of the agent")] string agentId,
            [FromBody, Description("Data specifying the properties of the agent to create or replace")] AgentCreationData data,
            [Description("Related transaction"), DefaultValue(default(String))] string transactionId = null)
        {
            // The try exists only for its finally block, so the cleanup on data runs on every exit
            // path: the early 400 and 500 returns, the mapped exceptions, any unmapped exception,
            // and both success results.
            try
            {
                // Binding and validation errors on the route and body parameters return 400 with
                // the ModelState contents before the body is read or the API is called.
                if (!this.ModelState.IsValid)
                {
                    return this.BadRequest(this.ModelState);
                }

                // This check comes after the ModelState check, so a valid state with no body still
                // stops here, before data.User is read below.
                if (data == null)
                {
                    // A null object is not expected
                    return this.InternalServerError();
                }

                // This flag is captured by the callback given to CreateOrReplaceAgent and is set
                // only if the API invokes that callback. If the API never invokes it, the flag
                // stays false and the response is 201.
                bool exists = false;
                // When the user reference has a Uri but no Id, the Id is derived from the Uri with
                // ExtractId. For example, {Id = null, Uri = u} becomes a new Identifier {Id =
                // ExtractId(u), Uri = u}. When Id is already set, the Uri is left as it is and is
                // not compared with the Id. When both are null, nothing changes.
                if (data.User.Id == null && data.User.Uri != null)
                {
                    // A new Identifier is assigned instead of filling in the existing one, and it
                    // keeps the same Uri. From here on the API sees an Id it can use directly.
                    data.User = new Identifier { Id = ExtractId(data.User.Uri), Uri = data.User.Uri };
                }

                // The same API instance handles the rest of this request, including the calls in
                // the catch-mapped block below.
                var api = this.GetAdminApi();

                // Declared outside the inner try so that it can be read after the exception
                // mapping, when the choice between 200 and 201 is made.
                Admin.Models.Agent result = null;
                try
                {
                    // The authenticated caller's name, the optional transactionId (null when
                    // omitted), the route agentId and the body are passed through unchanged. The
                    // callback returns true for any argument, and it sets exists only when it
                    // receives a non-null value.
                    result = api.CreateOrReplaceAgent(this.User.Identity.Name, transactionId, agentId, data, a => { exists = (a != null); return true; });
                }
                catch (ArgumentException ae)
                {
                    // The exception is stored under the key "Agent", so the 400 body reports it as
                    // a model error on that key. The finally block still runs after this return.
                    this.ModelState.AddModelError("Agent", ae);
                    return this.BadRequest(this.ModelState);
                }
                catch (UnauthorizedAccessException)
                {
                    // A rights failure in the API becomes a bare 403 with no body. Other exception
                    // types are not caught here and leave the action unhandled.
                    return this.StatusCode(HttpStatusCode.Forbidden);
                }

                // The status depends only on what the callback saw, not on the result. A non-null
                // value passed to the callback means replacement and gives 200.
                if (exists)
                {
                    return this.Ok(result);
                }
                else
                {
                    // The route name is formed by concatenation, giving "AdminControllerGetAgent",
                    // which has to match the Name on the GetAgent route for the Location header to
                    // resolve. The agentId route value comes from result.Id, not from the URL, so
                    // the Location points at the id the API returned.
                    return this.CreatedAtRoute(nameof(AdminController) + nameof(AdminController.GetAgent), new { agentId = result.Id }, result);
                }
            }
            finally
            {
                // The guard is needed because data can be null when the action leaves through the
                // null-body branch.
                if (data != null)
                {
                    // The call is made after the response result has been built but before it is
                    // serialized, since the finally block runs before the framework executes the
                    // returned result.
                    ApiHelper.RemoveModifiedProperties(data);
                }
            }
        }

        /// <summary>
        /// Creates an agent. An agent can only be created related to its user.
        /// </summary>
        /// <param name="data">Data specifying the properties of the agent to create</param>
        /// <param name="transactionId">Related transaction</param>
        /// <returns>The result of the operation</returns>
        [Route("agents")]
        [Description("Creates an agent. An agent can only be created related to its user.")]
        [SwaggerTag("Admin:Agents")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(Agent), Description = "Agent created successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Agent not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PutAgentCreate(
            [FromBody, Description("Data specifying the properties of the agent to create")] AgentCreationData data,
            [Description("Related transaction"), DefaultValue(default(String))] string transactionId = null)
        {
            // The route "agents" carries no agentId, so only the body and transactionId are
            // forwarded. The status codes and body are whatever PostAgentCreate produces.
            return this.PostAgentCreate(data, transactionId);
        }

        /// <summary>
        /// Deletes an agent
        /// </summary>
        /// <param name="agentId">Unique identifier of the agent</param>
        /// <param name="cascade">Specifies if related items are affected.</param>
        /// <param name="transactionId">Related transaction</param>
        /// <returns>The result of the operation</returns>
        [Route("agents/{agentId}")]
        [Description("Deletes an agent")]
        [SwaggerTag("Admin:Agents")]
        [SwaggerResponse(HttpStatusCode.NoContent, Description = "Agent deleted successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Agent not found")]
        public IHttpActionResult DeleteAgent(
            [Description("Unique identifier of the agent")] string agentId,
            [Description("Specifies if related items are affected."), DefaultValue(default(bool))] bool cascade = false,
            [Description("Related transaction"), DefaultValue(default(String))] string transactionId = null)
        {
            // This action performs no ModelState check, so malformed input reaches the API and is
            // reported only through the exceptions mapped below.
            var api = this.GetAdminApi();

            // Starts as false, so a call that throws leaves the action before this value is read.
            bool result = false;
            try
            {
                // The callback returns true for every argument without inspecting it. The cascade
                // flag defaults to false and is forwarded unchanged, so related items are included
                // only when the caller sets it explicitly.
                result = api.DeleteAgent(this.User.Identity.Name, transactionId, agentId, a => true, cascade);
            }
            catch (ArgumentException ae)
            {
                // The same "Agent" key is used for every ArgumentException in this controller,
                // including those raised by the skill and language endpoints below.
                this.ModelState.AddModelError("Agent", ae);
                return this.BadRequest(this.ModelState);
            }
            catch (UnauthorizedAccessException)
            {
                return this.StatusCode(HttpStatusCode.Forbidden);
            }

            // A true return from DeleteAgent gives 204 with no body. A false return is treated as
            // a missing agent and gives 404.
            if (result)
            {
                return this.StatusCode(HttpStatusCode.NoContent);
            }
            else
            {
                return this.NotFound();
            }
        }

        #endregion

        #region Retrieve skill details for an agent

        /// <summary>
        /// Gets the list of skills related to an agent
        /// <para>This function implements method <b>GetAgentSkillsList</b> of the Admin API.</para>
        /// </summary>
        /// <param name="agentId">Unique identifier of the agent</param>
        /// <param name="allowOutdated">Specifies if outdated value are accepted.</param>
        /// <returns>The result of the operation</returns>
        [Route("agents/{agentId}/skills")]
        [Description("Gets the list of skills related to an agent")]
        [SwaggerTag("Admin:Agents")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(List<AgentSkillSummary>), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Agent not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        public IHttpActionResult GetAgentSkillsList(
            [Description("Unique identifier of the agent")] string agentId,
            [Description("Specifies if outdated value are accepted."), DefaultValue(default(bool))]bool allowOutdated = false)
        {
            // No ModelState check is made, and this action does not catch
            // UnauthorizedAccessException, so only the null result is mapped to a status here.
            var api = this.GetAdminApi();
            // allowOutdated defaults to false and is forwarded unchanged, so outdated values are
            // accepted only when the caller asks for them.
            var tmp = api.GetAgentSkillsList(this.User.Identity.Name, agentId, allowOutdated);

            // A null list means the agent was not found. An empty but non-null sequence does not
            // take this branch and returns 200 with an empty array.
            if (tmp == null)
            {
                return this.NotFound();
            }

            // The List constructor enumerates the returned sequence right away, so the response
            // holds a materialized List<AgentSkillSummary> that matches the documented response
            // type.
            var result = new List<AgentSkillSummary>(tmp);
            return this.Ok(result);
        }

        /// <summary>
        /// Gets details on agent's knowledge about a skill
        /// <para>This function implements method <b>GetAgentSkill</b> of the Admin API.</para>
        /// </summary>
        /// <param name="agentId">Unique identifier of the agent</param>
        /// <param name="skillId">Unique identifier of the skill</param>
        /// <param name="allowOutdated">Specifies if outdated value are accepted.</param>
        /// <returns>The result of the operation</returns>
        [Route("agents/{agentId}/skills/{skillId}", Name = nameof(AdminController) + nameof(GetAgentSkill))]
        [Description("Gets details on agent's knowledge about a skill")]
        [SwaggerTag("Admin:Agents")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(AgentSkill), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Agent or skill not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        public IHttpActionResult GetAgentSkill(
            [Description("Unique identifier of the agent")] string agentId,
            [Description("Unique identifier of the skill")] string skillId,
            [Description("Specifies if outdated value are accepted."), DefaultValue(default(bool))] bool allowOutdated = false)
        {
            // This route is named "AdminControllerGetAgentSkill", and the create path of
            // PostAgentSkillCreateOrUpdate uses that name to build its Location header.
            var api = this.GetAdminApi();
            // A single lookup keyed by both ids, so a null result cannot tell a missing agent from
            // a missing skill. Both produce the same 404.
            var result = api.GetAgentSkill(this.User.Identity.Name, agentId, skillId, allowOutdated);

            if (result == null)
            {
                return this.NotFound();
            }

            return this.Ok(result);
        }

        /// <summary>
        /// Create or update agent's knowledge about a skill
        /// <para>This function implements method <b>CreateOrUpdateAgentSkill</b> of the Admin API.</para>
        /// </summary> 
        /// <param name="agentId">Unique identifier of the agent</param>
        /// <param name="skillId">Unique identifier of the skill</param>
        /// <param name="data">Data specifying the properties to update</param>
        /// <param name="transactionId">Related transaction</param>
        /// <returns>The result of the operation</returns>
        [Route("agents/{agentId}/skills/{skillId}")]
        [Description("Create or update agent's knowledge about a skill")]
        [SwaggerTag("Admin:Agents")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(AgentSkill), Description = "Link between agent and skill updated successfully")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(AgentSkill), Description = "Link between agent and skill created successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Agent or skill not found")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PostAgentSkillCreateOrUpdate(
            [Description("Unique identifier of the agent")] string agentId,
            [Description("Unique identifier of the skill")] string skillId,
            [FromBody, Description("Data specifying the properties to update")] AgentSkillData data,
            [Description("Related transaction"), DefaultValue(default(String))] string transactionId = null)
        {
            // The API is fetched before validation, but nothing is called on it until the checks
            // below pass, so a rejected request makes no API call.
            var api = this.GetAdminApi();

            // Invalid ids or body properties give 400 with the ModelState contents, before the
            // null-body check.
            if (!this.ModelState.IsValid)
            {
                return this.BadRequest(this.ModelState);
            }

            if (data == null)
            {
                // A null object is not expected
                return this.InternalServerError();
            }

            // Set only from inside the callback passed below. A false value at the end means
            // either that the callback was never invoked or that it was invoked only with null,
            // and both cases give 201.
            bool exists = false;
            AgentSkill result = null;
            try
            {
                // The route ids and the body go to the API together with the caller's name and the
                // optional transaction. The callback records whether a non-null existing link was
                // passed in and always returns true.
                result = api.CreateOrUpdateAgentSkill(this.User.Identity.Name, transactionId, agentId, skillId, data, a => { exists = (a != null); return true; });
            }
            catch (ArgumentException ae)
            {
                // The skill endpoint also files its argument errors under "Agent", so clients see
                // the same key for agent and skill problems.
                this.ModelState.AddModelError("Agent", ae);
                return this.BadRequest(this.ModelState);
            }
            catch (UnauthorizedAccessException)
            {
                return this.StatusCode(HttpStatusCode.Forbidden);
            }

            // A null result is checked before exists, so a missing agent or skill gives 404 even
            // if the callback had already set exists.
            if (result == null)
            {
                return this.NotFound();
            }

            // With a non-null result, an existing link gives 200 and a new one gives 201.
            if (exists)
            {
                return this.Ok(result);
            }
            else
            {
                // The Location is built from the request's own agentId and skillId rather than
                // from the result. For example, a request to agents/a1/skills/s2 gets a Location
                // resolved from the GetAgentSkill route with a1 and s2.
                return this.CreatedAtRoute(nameof(AdminController) + nameof(AdminController.GetAgentSkill), new { agentId = agentId, skillId = skillId }, result);
            }
        }

        /// <summary>
        /// Create or replace agent's knowledge about a skill
        /// <para>This function implements method <b>CreateOrUpdateAgentSkill</b> of the Admin API.</para>
        /// </summary>
        /// <param name="agentId">Unique identifier of the agent</param>
        /// <param name="skillId">Unique identifier of the skill</param>
        /// <param name="data">Data specifying the properties to update</param>
        /// <param name="transactionId">Related transaction</param>
        /// <returns>The result of the operation</returns>
        [Route("agents/{agentId}/skills/{skillId}")]
        [Description("Create or replace agent's knowledge about a skill")]
        [SwaggerTag("Admin:Agents")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(AgentSkill), Description = "Link between agent and skill replaced successfully")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(AgentSkill), Description = "Link between agent and skill created successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Agent or skill not found")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PutAgentSkillCreateOrReplace(
            [Description("Unique identifier of the agent")] string agentId,
            [Description("Unique identifier of the skill")] string skillId,
            [FromBody, Description("Data specifying the properties to update")] AgentSkillData data,
            [Description("Related transaction"), DefaultValue(default(String))] string transactionId = null)
        {
            // The PUT route forwards straight to the POST handler, so replacing and updating go
            // through the same validation, the same API call and the same 200, 201, 400, 403 and
            // 404 mapping.
            return this.PostAgentSkillCreateOrUpdate(agentId, skillId, data, transactionId);
        }

        /// <summary>
        /// Remove agent's knowledge about a skill
        /// <para>This function implements method <b>DeleteAgentSkill</b> of the Admin API.</para>
        /// </summary> 
        /// <param name="agentId">Unique identifier of the agent</param>
        /// <param name="skillId">Unique identifier of the skill</param> 
        /// <param name="transactionId">Related transaction</param>
        /// <returns>The result of the operation</returns>
        [Route("agents/{agentId}/skills/{skillId}")]
        [Description("Remove agent's knowledge about a skill")]
        [SwaggerTag("Admin:Agents")]
        [SwaggerResponse(HttpStatusCode.NoContent, Description = "Link between agent and skill removed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Agent or skill not found")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult DeleteAgentSkill(
            [Description("Unique identifier of the agent")] string agentId,
            [Description("Unique identifier of the skill")] string skillId,
            [Description("Related transaction"), DefaultValue(default(String))] string transactionId = null)
        {
            // This action does no ModelState check, so invalid ids reach the API and are reported
            // only through the ArgumentException mapping.
            var api = this.GetAdminApi();

            bool exists = false;
            bool removed = false;
            // Both flags start false, so an exception leaves the action before either flag is
            // used.
            try
            {
                // The callback records whether a non-null item was passed in and always returns
                // true. The status code below depends only on the boolean returned by
                // DeleteAgentSkill.
                removed = api.DeleteAgentSkill(this.User.Identity.Name, transactionId, agentId, skillId, a => { exists = (a != null); return true; });
            }
            catch (ArgumentException ae)
            {
                // The 400 body carries the exception under the "Agent" key, as it does for every
                // endpoint here.
                this.ModelState.AddModelError("Agent", ae);
                return this.BadRequest(this.ModelState);
            }
            catch (UnauthorizedAccessException)
            {
                return this.StatusCode(HttpStatusCode.Forbidden);
            }

            // True means the link was removed and gives 204 with no body. False gives 404 and does
            // not say whether the agent, the skill or only the link was missing.
            if (removed)
            {
                return this.StatusCode(HttpStatusCode.NoContent);
            }
            else
            {
                return this.NotFound();
            }
        }
        #endregion

        #region Retrieve language details for an agent

        /// <summary>
        /// Gets the list of languages related to an agent
        /// <para>This function implements method <b>GetAgentLanguagesList</b> of the Admin API.</para>
        /// </summary>
        /// <param name="agentId">Unique identifier of the agent</param>
        /// <param name="allowOutdated">Specifies if outdated value are accepted.</param>
        /// <returns>The result of the operation</returns>
        [Route("agents/{agentId}/languages")]
        [Description("Gets the list of languages related to an agent")]
        [SwaggerTag("Admin:Agents")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(List<AgentLanguageSummary>), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Agent not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        public IHttpActionResult GetAgentLanguagesList(
            [Description("Unique identifier of the agent")] string agentId,
            [Description("Specifies if outdated value are accepted."), DefaultValue(default(bool))]bool allowOutdated = false)
        {
            // Same flow as the skill list: no validation, the caller's name and allowOutdated are
            // forwarded, and only a null result is turned into 404.
            var api = this.GetAdminApi();
            var tmp = api.GetAgentLanguagesList(this.User.Identity.Name, agentId, allowOutdated);

            // Null means the agent is unknown. An agent with no languages returns a non-null empty
            // sequence and therefore 200 with an empty array.
            if (tmp == null)
            {
                return this.NotFound();
            }

            // The sequence is copied into a List<AgentLanguageSummary>, which enumerates it once
            // at this point and matches the documented response type.
            var result = new List<AgentLanguageSummary>(tmp);
            return this.Ok(result);
        }

        /// <summary>
        /// Gets details on agent's knowledge about a language
        /// <para>This function implements method <b>GetAgentLanguage</b> of the Admin API.</para>
        /// </summary>
        /// <param name="agentId">Unique identifier of the agent</param>
        /// <param name="languageId">Unique identifier of the language</param>
        /// <param name="allowOutdated">Specifies if outdated value are accepted.</param>
        /// <returns>The result of the operation</returns>
        [Route("agents/{agentId}/languages/{languageId}", Name = nameof(AdminController) + nameof(GetAgentLanguage))]
        [Description("Gets details on agent's knowledge about a language")]
        [SwaggerTag("Admin:Agents")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(AgentLanguage), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Agent or language not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        public IHttpActionResult GetAgentLanguage(
            [Description("Unique identifier of the agent")] string agentId,
            [Description("Unique identifier of the language")] string languageId,
            [Description("Specifies if outdated value are accepted."), DefaultValue(default(bool))] bool allowOutdated = false)
        {
            // This route carries the name "AdminControllerGetAgentLanguage", which
            // PostAgentLanguageCreateOrUpdate uses for the Location of a newly created link.
            var api = this.GetAdminApi();
            // One lookup covers both ids, so a missing agent and a missing language both come back
            // as null and both give 404.
            var result = api.GetAgentLanguage(this.User.Identity.Name, agentId, languageId, allowOutdated);

            if (result == null)
            {
                return this.NotFound();
            }

            return this.Ok(result);
        }

        /// <summary>
        /// Create or update agent's knowledge about a language
        /// <para>This function implements method <b>CreateOrUpdateAgentLanguage</b> of the Admin API.</para>
        /// </summary> 
        /// <param name="agentId">Unique identifier of the agent</param>
        /// <param name="languageId">Unique identifier of the language</param>
        /// <param name="data">Data specifying the properties to update</param>
        /// <param name="transactionId">Related transaction</param>
        /// <returns>The result of the operation</returns>
        [Route("agents/{agentId}/languages/{languageId}")]
        [Description("Create or update agent's knowledge about a language")]
        [SwaggerTag("Admin:Agents")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(AgentLanguage), Description = "Link between agent and language updated successfully")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(AgentLanguage), Description = "Link between agent and language created successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Agent or language not found")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PostAgentLanguageCreateOrUpdate(
            [Description("Unique identifier of the agent")] string agentId,
            [Description("Unique identifier of the language")] string languageId,
            [FromBody, Description("Data specifying the properties to update")] AgentLanguageData data,
            [Description("Related transaction"), DefaultValue(default(String))] string transactionId = null)
        {
            // The API is obtained before the checks, but it is first called only after validation
            // and the null-body check have passed.
            var api = this.GetAdminApi();

            // Errors in the route ids or the body give 400 with the ModelState contents, before
            // the body is tested for null.
            if (!this.ModelState.IsValid)
            {
                return this.BadRequest(this.ModelState);
            }

            if (data == null)
            {
                // A null object is not expected
                return this.InternalServerError();
            }

            // Both locals sit outside the try, so after the exception mapping the code can still
            // choose between 404, 200 and 201 from them.
            bool exists = false;
            AgentLanguage result = null;
            try
            {
                // The arguments are forwarded unchanged to CreateOrUpdateAgentLanguage. exists
                // becomes true only if the API invokes the callback with a non-null value, and the
                // callback returns true in every case.
                result = api.CreateOrUpdateAgentLanguage(this.User.Identity.Name, transactionId, agentId, languageId, data, a => { exists = (a != null); return true; });
            }
            catch (ArgumentException ae)
            {
                // Language argument errors also use the "Agent" key in ModelState, so the 400 body
                // has the same shape as for agent errors.
                this.ModelState.AddModelError("Agent", ae);
                return this.BadRequest(this.ModelState);
            }
            catch (UnauthorizedAccessException)
            {
                return this.StatusCode(HttpStatusCode.Forbidden);
            }

            // Null is checked first, so a failed lookup of the agent or the language always gives
            // 404, whatever the callback recorded.
            if (result == null)
            {
                return this.NotFound();
            }

            // A non-null existing link seen by the callback gives 200. Otherwise the link is
            // treated as new and gives 201.
            if (exists)
            {
                return this.Ok(result);
            }
            else
            {
                // The Location route values come from the request ids, not the result. For
                // example, agents/a1/languages/fr resolves the GetAgentLanguage route with agentId
                // a1 and languageId fr.
                return this.CreatedAtRoute(nameof(AdminController) + nameof(AdminController.GetAgentLanguage), new { agentId = agentId, languageId = languageId }, result);
            }
        }

        /// <summary>
        /// Create or replace agent's knowledge about a language
        /// <para>This function implements method <b>CreateOrUpdateAgentLanguage</b> of the Admin API.</para>
        /// </summary>
        /// <param name="agentId">Unique identifier of the agent</param>
        /// <param name="languageId">Unique identifier of the language</param>
        /// <param name="data">Data specifying the properties to update</param>
        /// <param name="transactionId">Related transaction</param>
        /// <returns>The result of the operation</returns>
        [Route("agents/{agentId}/languages/{languageId}")]
        [Description("Create or replace agent's knowledge about a language")]
        [SwaggerTag("Admin:Agents")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(AgentLanguage), Description = "Link between agent and language replaced successfully")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(AgentLanguage), Description = "Link between agent and language created successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Agent or language not found")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PutAgentLanguageCreateOrReplace(
            [Description("Unique identifier of the agent")] string agentId,
            [Description("Unique identifier of the language")] string languageId,
            [FromBody, Description("Data specifying the properties to update")] AgentLanguageData data,
            [Description("Related transaction"), DefaultValue(default(String))] string transactionId = null)
        {
            // Forwarding to the POST handler gives the replace route exactly the same validation,
            // API call and status mapping as the update route.
            return this.PostAgentLanguageCreateOrUpdate(agentId, languageId, data, transactionId);
        }

        /// <summary>
        /// Remove agent's knowledge about a language
        /// <para>This function implements method <b>DeleteAgentLanguage</b> of the Admin API.</para>
        /// </summary> 
        /// <param name="agentId">Unique identifier of the agent</param>
        /// <param name="languageId">Unique identifier of the language</param> 
        /// <param name="transactionId">Related transaction</param>
        /// <returns>The result of the operation</returns>
        [Route("agents/{agentId}/languages/{languageId}")]
        [Description("Remove agent's knowledge about a language")]
        [SwaggerTag("Admin:Agents")]
        [SwaggerResponse(HttpStatusCode.NoContent, Description = "Link between agent and language removed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Agent or language not found")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult DeleteAgentLanguageCreateOrReplace(
            [Description("Unique identifier of the agent")] string agentId,
            [Description("Unique identifier of the language")] string languageId,
            [Description("Related transaction"), DefaultValue(default(String))] string transactionId = null)
        {
            // No ModelState check is made here either, so route-level problems reach the API and
            // come back only as ArgumentException or a false result.
            var api = this.GetAdminApi();

            bool exists = false;
            // Both start false, and any mapped exception returns before they are read.
            bool removed = false;
            try
            {
                // The callback records whether a non-null item was passed in and always returns
                // true. The response is decided only by the boolean returned from
                // DeleteAgentLanguage.
                removed = api.DeleteAgentLanguage(this.User.Identity.Name, transactionId, agentId, languageId, a => { exists = (a != null); return true; });
            }
            catch (ArgumentException ae)
            {
                // Argument errors from the language delete are stored under "Agent" and returned
                // as 400.
                this.ModelState.AddModelError("Agent", ae);
                return this.BadRequest(this.ModelState);
            }
            catch (UnauthorizedAccessException)
            {
                return this.StatusCode(HttpStatusCode.Forbidden);
            }

            // True gives 204 with no body. False gives 404, whichever of the agent, the language
            // or the link was absent.
            if (removed)
            {
                return this.StatusCode(HttpStatusCode.NoContent);
            }
            else
            {
                return this.NotFound();
            }
        }
        #endregion
    }
    #endregion
}
