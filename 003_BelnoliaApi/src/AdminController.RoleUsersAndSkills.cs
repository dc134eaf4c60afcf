/*
 * Exposes administrative HTTP endpoints on a partial Web API controller. They manage a user's
 * membership of a role, skills themselves, and the links between skills and agents. Each action
 * passes route, query and body values to the object returned by GetAdminApi, with the caller's
 * identity name as the first argument, and turns the outcome into a status code. Calls into the
 * api are wrapped so that ArgumentException becomes 400 with model-state errors and
 * UnauthorizedAccessException becomes 403. Several calls also pass a callback that records, in a
 * local exists flag, whether the api handed it a non-null item; that flag then picks the response.
 * Three PUT actions simply forward to a sibling method, and the creating actions build Location
 * headers from the named routes declared on GetSkill and GetSkillAgent.
 */
using Belnolia.Api.Admin;
using Belnolia.Api.Admin.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Web.Http;

namespace Belnolia.Api
{
    public partial class AdminController : ApiController, IApiInterface, IApiUriBuilder
    {
        #region Role Users
        /// <summary>
        /// Under Web API's naming convention the Put prefix makes this the PUT handler for this
        /// template. DeleteRoleUserCreateOrReplace shares the same template and is told apart only
        /// by its Delete prefix, so renaming either method changes which verb it answers.
        /// </summary>
        [Route(@"roles/{roleId}/users/{userId}")]
        [Description(@"Create or replace user's membership of a role")]
        [Annotations.SwaggerTag("Admin:Roles")]
        [Annotations.SwaggerResponse(HttpStatusCode.OK, typeof(RoleUser), Description = @"Link between role and user replaced successfully")]
        [Annotations.SwaggerResponse(HttpStatusCode.Created, typeof(RoleUser), Description = @"Link between role and user created successfully")]
        [Annotations.SwaggerResponse(HttpStatusCode.NotFound, null, Description = @"User or role not found")]
        [Annotations.SwaggerResponse(HttpStatusCode.BadRequest, typeof(Core.InvalidModelStateModel), Description = @"Invalid request")]
        [Annotations.SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = @"An unexpected error condition occured")]
        [Annotations.SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = @"Authentication required")]
        [Annotations.SwaggerResponse(HttpStatusCode.Forbidden, null, Description = @"The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PutRoleUserCreateOrReplace(
            #region Parameters (3)
            [Description("Unique identifier of the role")]
            string roleId,
            [Description("Unique identifier of the user")]
            string userId,
            [Description("Related transaction")]
            [DefaultValue(null)]
            string transactionId = null
            #endregion
            )
        {
            // Forwards all three arguments to PostRoleUserCreateOrUpdate, so PUT on this route
            // returns exactly whatever that method returns. Changing that method changes both
            // verbs.
            return PostRoleUserCreateOrUpdate(
                #region Arguments (3)
                roleId,
                userId,
                transactionId
                #endregion
            );
        }

        /// <summary>
        /// This is the DELETE handler for roles/{roleId}/users/{userId}, chosen by the Delete
        /// prefix of the method name. It takes no body, so there is no ModelState or null-body
        /// check before the api call.
        /// </summary>
        [Route(@"roles/{roleId}/users/{userId}")]
        [Description(@"Remove user's membership of a role")]
        [Annotations.SwaggerTag("Admin:Roles")]
        [Annotations.SwaggerResponse(HttpStatusCode.NoContent, null, Description = @"Link between role and user removed successfully")]
        [Annotations.SwaggerResponse(HttpStatusCode.NotFound, null, Description = @"User or role not found")]
        [Annotations.SwaggerResponse(HttpStatusCode.BadRequest, typeof(Core.InvalidModelStateModel), Description = @"Invalid request")]
        [Annotations.SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = @"An unexpected error condition occured")]
        [Annotations.SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = @"Authentication required")]
        [Annotations.SwaggerResponse(HttpStatusCode.Forbidden, null, Description = @"The server refuses to fulfill the request (rights)")]
        public IHttpActionResult DeleteRoleUserCreateOrReplace(
            #region Parameters (3)
            [Description("Unique identifier of the role")]
            string roleId,
            [Description("Unique identifier of the user")]
            string userId,
            [Description("Related transaction")]
            [DefaultValue(null)]
            string transactionId = null
            #endregion
            )
        {
            // GetAdminApi is called before the try block, so an ArgumentException or
            // UnauthorizedAccessException raised while obtaining the api is not mapped to 400 or
            // 403 by the handlers below.
            var api = GetAdminApi();
            bool exists = false;
            bool result = false;
            try
            {
                // The callback sets exists to whether the api passed it a non-null value and
                // always returns true. The status code below depends only on the boolean that
                // DeleteRoleUser returns.
                result = api.DeleteRoleUser(
                    #region Parameters (5)
                    User.Identity.Name,
                    transactionId,
                    roleId, userId,
                    a => { exists = a != null; return true; }
                    #endregion
                );
            }
            catch (ArgumentException e)
            {
                // Attaches the exception itself under the key "Role", so the 400 response lists it
                // among the model-state errors instead of letting it escape as an unhandled
                // exception.
                ModelState.AddModelError("Role", e);
                return BadRequest(ModelState);
            }
            catch (UnauthorizedAccessException)
            {
                // A rights failure reported by the api becomes a bare 403 with no body; the
                // exception is not inspected.
                return StatusCode(HttpStatusCode.Forbidden);
            }

            // True gives 204 with no content. False gives 404, and the response does not say
            // whether the role, the user or the link between them was missing.
            if (result)
                return StatusCode(HttpStatusCode.NoContent);
            else
                return NotFound();
        }
        #endregion

        #region Skills
        /// <summary>
        /// This GET handler shares the skills template with PostSkillCreate and PutSkillCreate;
        /// only the verb prefix in each method name separates the three.
        /// </summary>
        [Route(@"skills")]
        [Description(@"Gets a list of skills")]
        [Annotations.SwaggerTag("Admin:Skills")]
        [Annotations.SwaggerResponse(HttpStatusCode.OK, typeof(Models.List<SkillSummary>), Description = @"Operation completed successfully")]
        [Annotations.SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = @"An unexpected error condition occured")]
        [Annotations.SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = @"Authentication required")]
        public IHttpActionResult GetSkillsList(
            #region Parameters (2)
            [Description("Starting item (allowing pagination)")]
            [DefaultValue(null)]
            string fromMarker = null,
            [Description("Specifies if outdated value are accepted.")]
            [DefaultValue(false)]
            bool allowOutdated = false
            #endregion
            )
        {
            // Only the caller's name and allowOutdated are forwarded to the api; fromMarker is not
            // among the arguments passed here.
            var result = GetAdminApi().GetSkillsList(
                #region Parameters (2)
                User.Identity.Name,
                allowOutdated
                #endregion
            );

            // A null result from the api is answered with 404. An empty but non-null collection
            // still falls through to a 200 response.
            if (result == null)
                return NotFound();

            // Wraps the returned sequence in the project's Models.List type so the response body
            // matches the documented List<SkillSummary> shape.
            return Ok(new Belnolia.Api.Models.List<SkillSummary>(result));
        }

        /// <summary>
        /// The route name AdminControllerGetSkill is looked up by string in PostSkillCreate and
        /// PutSkillCreateOrReplace to build Location headers. Renaming it here without updating
        /// those calls breaks link generation for created skills.
        /// </summary>
        [Route(@"skills/{skillId}", Name = "AdminControllerGetSkill")]
        [Description(@"Gets detailed information about a skill")]
        [Annotations.SwaggerTag("Admin:Skills")]
        [Annotations.SwaggerResponse(HttpStatusCode.OK, typeof(Skill), Description = @"Operation completed successfully")]
        [Annotations.SwaggerResponse(HttpStatusCode.NotFound, null, Description = @"Skill not found")]
        [Annotations.SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = @"An unexpected error condition occured")]
        [Annotations.SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = @"Authentication required")]
        public IHttpActionResult GetSkill(
            #region Parameters (2)
            [Description("Unique identifier of the skill")]
            string skillId,
            [Description("Specifies if outdated value are accepted.")]
            [DefaultValue(false)]
            bool allowOutdated = false
            #endregion
            )
        {
            // allowOutdated is passed through unchanged; any meaning it has is decided inside the
            // api, not in this controller.
            var result = GetAdminApi().GetSkill(
                #region Parameters (3)
                User.Identity.Name,
                skillId,
                allowOutdated
                #endregion
            );

            // A null skill means 404; any non-null skill is returned as-is with 200.
            if (result == null)
                return NotFound();

            return Ok(result);
        }

        /// <summary>
        /// POST on skills/{skillId} performs an update only. The PUT on the same template,
        /// PutSkillCreateOrReplace, is the path that can also create.
        /// </summary>
        [Route(@"skills/{skillId}")]
        [Description(@"Updates a skill")]
        [Annotations.SwaggerTag("Admin:Skills")]
        [Annotations.SwaggerResponse(HttpStatusCode.OK, typeof(Skill), Description = @"Skill updated successfully")]
        [Annotations.SwaggerResponse(HttpStatusCode.NotFound, null, Description = @"Skill not found")]
        [Annotations.SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = @"An unexpected error condition occured")]
        [Annotations.SwaggerResponse(HttpStatusCode.BadRequest, typeof(Core.InvalidModelStateModel), Description = @"Invalid request")]
        [Annotations.SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = @"Authentication required")]
        [Annotations.SwaggerResponse(HttpStatusCode.Forbidden, null, Description = @"The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PostSkillUpdate(
            #region Parameters (3)
            [Description("Unique identifier of the skill")]
            string skillId,
            [FromBody]
            [Description("Data specifying the properties to update")]
            SkillData data,
            [Description("Related transaction")]
            [DefaultValue(null)]
            string transactionId = null
            #endregion
            )
        {
            // The outer try/finally makes ApiHelper.RemoveModifiedProperties run on every way out
            // of the method, including the early 400 and 500 returns and any exception not caught
            // below.
            try
            {
                // Model binding errors are checked before the null test, so a body that failed
                // validation yields 400 with the binder's errors rather than 500.
                if (!ModelState.IsValid)
                    return BadRequest(ModelState);

                // A missing body is answered with a bare 500 rather than 400.
                if (data == null)
                    return InternalServerError();

                // Starts false and becomes true only if the api invokes the callback with a
                // non-null item. If the callback is never invoked, it stays false.
                bool exists = false;
                var api = GetAdminApi();
                Skill result = null;

                try
                {
                    // Arguments are the caller's name, transactionId, skillId, the update data,
                    // then the callback that records whether an existing skill was seen.
                    result = api.UpdateSkill(
                        #region Parameters (5)
                        User.Identity.Name,
                        transactionId,
                        skillId,
                        data,
                        a => { exists = a != null; return true; }
                        #endregion
                    );
                }
                catch (ArgumentException e)
                {
                    // Validation problems from the api are added under the key "Skill" so the
                    // client receives them in the 400 model-state body.
                    ModelState.AddModelError("Skill", e);
                    return BadRequest(ModelState);
                }
                catch (UnauthorizedAccessException)
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }

                // Only the exists flag decides the outcome, not whether UpdateSkill returned a
                // value. For example, if the callback received a found skill, exists is true and
                // the response is 200 with result. If the callback was never called, the response
                // is 404 even when result is non-null.
                if (exists)
                    return Ok(result);

                return NotFound();
            }
            finally
            {
                // The guard is needed because data is null on the 500 path. This runs after the
                // return value has been built, so the response object already holds whatever was
                // returned.
                if (data != null)
                    ApiHelper.RemoveModifiedProperties(data);
            }
        }

        /// <summary>
        /// The POST handler on skills. PutSkillCreate forwards here, so both verbs share this
        /// validation, error mapping and cleanup.
        /// </summary>
        [Route(@"skills")]
        [Description(@"Creates a skill")]
        [Annotations.SwaggerTag("Admin:Skills")]
        [Annotations.SwaggerResponse(HttpStatusCode.Created, typeof(Skill), Description = @"Skill created successfully")]
        [Annotations.SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = @"An unexpected error condition occured")]
        [Annotations.SwaggerResponse(HttpStatusCode.BadRequest, typeof(Core.InvalidModelStateModel), Description = @"Invalid request")]
        [Annotations.SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = @"Authentication required")]
        [Annotations.SwaggerResponse(HttpStatusCode.Forbidden, null, Description = @"The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PostSkillCreate(
            #region Parameters (2)
            [FromBody]
            [Description("Data specifying the properties of the skill to create")]
            SkillCreationData data,
            [Description("Related transaction")]
            [DefaultValue(null)]
            string transactionId = null
            #endregion
            )
        {
            try
            {
                if (!ModelState.IsValid)
                    return BadRequest(ModelState);

                if (data == null)
                    return InternalServerError();

                var api = GetAdminApi();
                Skill result = null;

                try
                {
                    // No existence callback is passed, so a successful call is always answered
                    // with 201, never 200.
                    result = api.CreateSkill(
                        #region Parameters (3)
                        User.Identity.Name,
                        transactionId,
                        data
                        #endregion
                    );
                }
                catch (ArgumentException e)
                {
                    // ArgumentException from creation is reported as 400 under the "Skill" key,
                    // just as in the update path.
                    ModelState.AddModelError("Skill", e);
                    return BadRequest(ModelState);
                }
                catch (UnauthorizedAccessException)
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }

                // Builds the Location header from the AdminControllerGetSkill route with skillId
                // set to result.Id. For example, an Id of "abc" fills GetSkill's skills/{skillId}
                // template as skills/abc.
                return CreatedAtRoute("AdminControllerGetSkill", new { skillId = result.Id }, result);
            }
            finally
            {
                // Runs whether creation succeeded, returned early or threw; the null check covers
                // the early 500 return.
                if (data != null)
                    ApiHelper.RemoveModifiedProperties(data);
            }
        }

        /// <summary>
        /// The PUT handler on skills/{skillId}. The body type is SkillCreationData, the same type
        /// used for creation, not SkillData as in the update.
        /// </summary>
        [Route(@"skills/{skillId}")]
        [Description(@"Create or replaces a skill")]
        [Annotations.SwaggerTag("Admin:Skills")]
        [Annotations.SwaggerResponse(HttpStatusCode.OK, typeof(Skill), Description = @"Skill replaced successfully")]
        [Annotations.SwaggerResponse(HttpStatusCode.Created, typeof(Skill), Description = @"Skill created successfully")]
        [Annotations.SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = @"An unexpected error condition occured")]
        [Annotations.SwaggerResponse(HttpStatusCode.BadRequest, typeof(Core.InvalidModelStateModel), Description = @"Invalid request")]
        [Annotations.SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = @"Authentication required")]
        [Annotations.SwaggerResponse(HttpStatusCode.Forbidden, null, Description = @"The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PutSkillCreateOrReplace(
            #region Parameters (3)
            [Description("Unique identifier of the skill")]
            string skillId,
            [FromBody]
            [Description("Data specifying the properties of the skill to create or replace")]
            SkillCreationData data,
            [Description("Related transaction")]
            [DefaultValue(null)]
            string transactionId = null
            #endregion
            )
        {
            // The try/finally has the same purpose as in PostSkillUpdate: cleanup of data on every
            // exit path.
            try
            {
                if (!ModelState.IsValid)
                    return BadRequest(ModelState);

                if (data == null)
                    return InternalServerError();

                // Set through the callback below. True means the api reported an existing skill,
                // which selects 200 over 201.
                bool exists = false;
                var api = GetAdminApi();
                Skill result = null;

                try
                {
                    // Passes the route skillId along with the creation data, so the api receives
                    // both the target id and the full properties.
                    result = api.CreateOrReplaceSkill(
                        #region Parameters (5)
                        User.Identity.Name,
                        transactionId,
                        skillId,
                        data,
                        a => { exists = a != null; return true; }
                        #endregion
                    );
                }
                catch (ArgumentException e)
                {
                    ModelState.AddModelError("Skill", e);
                    return BadRequest(ModelState);
                }
                catch (UnauthorizedAccessException)
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }

                // exists true means a skill was found and replaced, so the response is 200 with
                // the replaced skill.
                if (exists)
                    return Ok(result);

                // Otherwise the skill counts as newly created, and the Location header uses
                // result.Id from the returned skill rather than the skillId from the route.
                return CreatedAtRoute("AdminControllerGetSkill", new { skillId = result.Id }, result);
            }
            finally
            {
                // The null guard mirrors the other body-taking actions, because data is null on
                // the 500 path.
                if (data != null)
                    ApiHelper.RemoveModifiedProperties(data);
            }
        }

        /// <summary>
        /// The PUT handler on the bare skills template. Its description and responses match
        /// PostSkillCreate.
        /// </summary>
        [Route(@"skills")]
        [Description(@"Creates a skill")]
        [Annotations.SwaggerTag("Admin:Skills")]
        [Annotations.SwaggerResponse(HttpStatusCode.Created, typeof(Skill), Description = @"Skill created successfully")]
        [Annotations.SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = @"An unexpected error condition occured")]
        [Annotations.SwaggerResponse(HttpStatusCode.BadRequest, typeof(Core.InvalidModelStateModel), Description = @"Invalid request")]
        [Annotations.SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = @"Authentication required")]
        [Annotations.SwaggerResponse(HttpStatusCode.Forbidden, null, Description = @"The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PutSkillCreate(
            #region Parameters (2)
            [FromBody]
            [Description("Data specifying the properties of the skill to create")]
            SkillCreationData data,
            [Description("Related transaction")]
            [DefaultValue(null)]
            string transactionId = null
            #endregion
            )
        {
            // Delegates entirely to PostSkillCreate, so the validation, the 201 Location response
            // and the finally cleanup all happen there, exactly once.
            return PostSkillCreate(
                #region Arguments (2)
                data,
                transactionId
                #endregion
            );
        }

        /// <summary>
        /// The DELETE handler on skills/{skillId}. The cascade flag is read from the query string
        /// and defaults to false.
        /// </summary>
        [Route(@"skills/{skillId}")]
        [Description(@"Deletes a skill")]
        [Annotations.SwaggerTag("Admin:Skills")]
        [Annotations.SwaggerResponse(HttpStatusCode.NoContent, null, Description = @"Skill deleted successfully")]
        [Annotations.SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = @"An unexpected error condition occured")]
        [Annotations.SwaggerResponse(HttpStatusCode.BadRequest, typeof(Core.InvalidModelStateModel), Description = @"Invalid request")]
        [Annotations.SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = @"Authentication required")]
        [Annotations.SwaggerResponse(HttpStatusCode.Forbidden, null, Description = @"The server refuses to fulfill the request (rights)")]
        [Annotations.SwaggerResponse(HttpStatusCode.NotFound, null, Description = @"Skill not found")]
        public IHttpActionResult DeleteSkill(
            #region Parameters (3)
            [Description("Unique identifier of the skill")]
            string skillId,
            [Description("Specifies if related items are affected.")]
            [DefaultValue(false)]
            bool cascade = false,
            [Description("Related transaction")]
            [DefaultValue(null)]
            string transactionId = null
            #endregion
            )
        {
            // As in the role-user delete, the api is obtained outside the try, so exceptions
            // raised while getting it bypass the 400 and 403 mapping.
            var api = GetAdminApi();
            bool result = false;
            try
            {
                // The callback returns true for any value and records nothing. cascade is passed
                // last, after the callback, and its effect is decided inside the api.
                result = api.DeleteSkill(
                    #region Parameters (5)
                    User.Identity.Name,
                    transactionId,
                    skillId,
                    a => true,
                    cascade
                    #endregion
                );
            }
            catch (ArgumentException e)
            {
                // ArgumentException, including any the api raises for the cascade case, becomes
                // 400 under the "Skill" key.
                ModelState.AddModelError("Skill", e);
                return BadRequest(ModelState);
            }
            catch (UnauthorizedAccessException)
            {
                return StatusCode(HttpStatusCode.Forbidden);
            }

            // True from DeleteSkill gives 204; false gives 404.
            if (result)
                return StatusCode(HttpStatusCode.NoContent);
            else
                return NotFound();
        }
        #endregion

        #region Agent Skills
        /// <summary>
        /// The GET handler on skills/{skillId}/agents. It takes no body and makes no mutating call,
        /// so no exceptions are mapped here.
        /// </summary>
        [Route(@"skills/{skillId}/agents")]
        [Description(@"Gets the list of agents related to a skill")]
        [Annotations.SwaggerTag("Admin:Skills")]
        [Annotations.SwaggerResponse(HttpStatusCode.OK, typeof(Models.List<SkillAgentSummary>), Description = @"Operation completed successfully")]
        [Annotations.SwaggerResponse(HttpStatusCode.NotFound, null, Description = @"Skill not found")]
        [Annotations.SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = @"An unexpected error condition occured")]
        [Annotations.SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = @"Authentication required")]
        public IHttpActionResult GetSkillAgentsList(
            #region Parameters (2)
            [Description("Unique identifier of the skill")]
            string skillId,
            [Description("Specifies if outdated value are accepted.")]
            [DefaultValue(false)]
            bool allowOutdated = false
            #endregion
            )
        {
            // Forwards the caller's name, skillId and allowOutdated. Exceptions from this call are
            // not caught and propagate out of the action.
            var result = GetAdminApi().GetSkillAgentsList(
                #region Parameters (3)
                User.Identity.Name,
                skillId,
                allowOutdated
                #endregion
            );

            // A null list is answered with 404; an empty non-null list still returns 200.
            if (result == null)
                return NotFound();

            // Wraps the sequence in Models.List<SkillAgentSummary> to match the documented
            // response type.
            return Ok(new Belnolia.Api.Models.List<SkillAgentSummary>(result));
        }

        /// <summary>
        /// The route name AdminControllerGetSkillAgent is used by PostSkillAgentCreateOrUpdate for
        /// its Location header, so the name and the template's two parameters must stay in step
        /// with that call.
        /// </summary>
        [Route(@"skills/{skillId}/agents/{agentId}", Name = "AdminControllerGetSkillAgent")]
        [Description(@"Gets details on agent's knowledge about a skill")]
        [Annotations.SwaggerTag("Admin:Skills")]
        [Annotations.SwaggerResponse(HttpStatusCode.OK, typeof(SkillAgent), Description = @"Operation completed successfully")]
        [Annotations.SwaggerResponse(HttpStatusCode.NotFound, null, Description = @"Agent or skill not found")]
        [Annotations.SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = @"An unexpected error condition occured")]
        [Annotations.SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = @"Authentication required")]
        public IHttpActionResult GetSkillAgent(
            #region Parameters (3)
            [Description("Unique identifier of the skill")]
            string skillId,
            [Description("Unique identifier of the agent")]
            string agentId,
            [Description("Specifies if outdated value are accepted.")]
            [DefaultValue(false)]
            bool allowOutdated = false
            #endregion
            )
        {
            // Both identifiers are passed together after the caller's name; the api decides which
            // of the two being missing leads to null.
            var result = GetAdminApi().GetSkillAgent(
                #region Parameters (4)
                User.Identity.Name,
                skillId,agentId,
                allowOutdated
                #endregion
            );

            // Any null result, whether from a missing skill, a missing agent or a missing link,
            // gives the same 404.
            if(result == null)
                return NotFound();

            return Ok(result);
        }

        /// <summary>
        /// The POST handler on skills/{skillId}/agents/{agentId}. Unlike the skill actions, this
        /// method has no outer try/finally around its body.
        /// </summary>
        [Route(@"skills/{skillId}/agents/{agentId}")]
        [Description(@"Create or update agent's knowledge about a skill")]
        [Annotations.SwaggerTag("Admin:Skills")]
        [Annotations.SwaggerResponse(HttpStatusCode.OK, typeof(SkillAgent), Description = @"Link between skill and agent updated successfully")]
        [Annotations.SwaggerResponse(HttpStatusCode.Created, typeof(SkillAgent), Description = @"Link between skill and agent created successfully")]
        [Annotations.SwaggerResponse(HttpStatusCode.NotFound, null, Description = @"Agent or skill not found")]
        [Annotations.SwaggerResponse(HttpStatusCode.BadRequest, typeof(Core.InvalidModelStateModel), Description = @"Invalid request")]
        [Annotations.SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = @"An unexpected error condition occured")]
        [Annotations.SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = @"Authentication required")]
        [Annotations.SwaggerResponse(HttpStatusCode.Forbidden, null, Description = @"The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PostSkillAgentCreateOrUpdate(
            #region Parameters (4)
            [Description("Unique identifier of the skill")]
            string skillId,
            [Description("Unique identifier of the agent")]
            string agentId,
            [FromBody]
            [Description("Data specifying the properties to update")]
            SkillAgentData data,
            [Description("Related transaction")]
            [DefaultValue(null)]
            string transactionId = null
            #endregion
            )
        {
            // The api is obtained before validation, so it is fetched even for requests that are
            // then rejected with 400 or 500.
            var api = GetAdminApi();

            // Binding and validation errors are returned as 400 before the body is checked for
            // null.
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            // A missing body yields a bare 500, matching the other body-taking actions.
            if (data == null)
                return InternalServerError();

            // Becomes true only when the api invokes the callback with a non-null existing link.
            // That selects 200 (updated) over 201 (created).
            bool exists = false;
            SkillAgent result = null;

            try
            {
                // Six arguments: caller name, transactionId, the two route identifiers, the body,
                // and the existence callback.
                result = api.CreateOrUpdateSkillAgent(
                    #region Parameters (6)
                    User.Identity.Name,
                    transactionId,
                    skillId,agentId,
                    data,
                    a => { exists = a != null; return true; }
                    #endregion
              );
            }
            catch (ArgumentException e)
            {
                // The error is filed under the "Skill" key even when the failing argument concerns
                // the agent.
                ModelState.AddModelError("Skill", e);
                return BadRequest(ModelState);
            }
            catch (UnauthorizedAccessException e)
            {
                // Maps a rights failure to a bare 403; the exception is caught but its details are
                // not used.
                return StatusCode(HttpStatusCode.Forbidden);
            }

            // A null result is checked before exists, so when the api returns nothing the response
            // is 404 whatever the callback recorded.
            if (result == null)
                return NotFound();

            // With a non-null result, exists true means an existing link was updated, answered
            // with 200 and the link.
            if(exists)
                return Ok(result);
            else
            { 
                // Location values come from the request's own skillId and agentId rather than from
                // result. For example, skill s1 and agent a7 resolve the named route as
                // skills/s1/agents/a7.
                return CreatedAtRoute("AdminControllerGetSkillAgent", new { skillId = skillId, agentId = agentId }, result);
            }
        }

        /// <summary>
        /// The PUT handler on the same template as the POST above, selected by the Put prefix.
        /// </summary>
        [Route(@"skills/{skillId}/agents/{agentId}")]
        [Description(@"Create or replace agent's knowledge about a skill")]
        [Annotations.SwaggerTag("Admin:Skills")]
        [Annotations.SwaggerResponse(HttpStatusCode.OK, typeof(SkillAgent), Description = @"Link between skill and agent replaced successfully")]
        [Annotations.SwaggerResponse(HttpStatusCode.Created, typeof(SkillAgent), Description = @"Link between skill and agent created successfully")]
        [Annotations.SwaggerResponse(HttpStatusCode.NotFound, null, Description = @"Agent or skill not found")]
        [Annotations.SwaggerResponse(HttpStatusCode.BadRequest, typeof(Core.InvalidModelStateModel), Description = @"Invalid request")]
        [Annotations.SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = @"An unexpected error condition occured")]
        [Annotations.SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = @"Authentication required")]
        [Annotations.SwaggerResponse(HttpStatusCode.Forbidden, null, Description = @"The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PutSkillAgentCreateOrReplace(
            #region Parameters (4)
            [Description("Unique identifier of the skill")]
            string skillId,
            [Description("Unique identifier of the agent")]
            string agentId,
            [FromBody]
            [Description("Data specifying the properties to update")]
            SkillAgentData data,
            [Description("Related transaction")]
            [DefaultValue(null)]
            string transactionId = null
            #endregion
            )
        {
            // Forwards every argument unchanged to PostSkillAgentCreateOrUpdate, so PUT and POST
            // behave identically, including the 200/201 choice.
            return PostSkillAgentCreateOrUpdate(
                #region Arguments (4)
                skillId,
                agentId,
                data,
                transactionId
                #endregion
            );
        }

        /// <summary>
        /// The DELETE handler on skills/{skillId}/agents/{agentId}. It takes no body and returns no
        /// content on success.
        /// </summary>
        [Route(@"skills/{skillId}/agents/{agentId}")]
        [Description(@"Remove agent's knowledge about a skill")]
        [Annotations.SwaggerTag("Admin:Skills")]
        [Annotations.SwaggerResponse(HttpStatusCode.NoContent, null, Description = @"Link between skill and agent removed successfully")]
        [Annotations.SwaggerResponse(HttpStatusCode.NotFound, null, Description = @"Agent or skill not found")]
        [Annotations.SwaggerResponse(HttpStatusCode.BadRequest, typeof(Core.InvalidModelStateModel), Description = @"Invalid request")]
        [Annotations.SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = @"An unexpected error condition occured")]
        [Annotations.SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = @"Authentication required")]
        [Annotations.SwaggerResponse(HttpStatusCode.Forbidden, null, Description = @"The server refuses to fulfill the request (rights)")]
        public IHttpActionResult DeleteSkillAgentCreateOrReplace(
            #region Parameters (3)
            [Description("Unique identifier of the skill")]
            string skillId,
            [Description("Unique identifier of the agent")]
            string agentId,
            [Description("Related transaction")]
            [DefaultValue(null)]
            string transactionId = null
            #endregion
            )
        {
            // The callback below sets this flag, but the response is chosen only from result.
            bool exists = false;
            bool result = false;
            // Here GetAdminApi is called inside the try, so an ArgumentException or
            // UnauthorizedAccessException raised while obtaining the api is also mapped to 400 or
            // 403.
            try
            {
                // The caller's name comes first, then transactionId, both identifiers and the
                // existence callback, in the same order as the other link operations.
                result = GetAdminApi().DeleteSkillAgent(
                    #region Parameters (5)
                    User.Identity.Name,
                    transactionId,
                    skillId,agentId,
                    a => { exists = a != null; return true; }
                    #endregion
                );
            }
            catch (ArgumentException e)
            {
                // Errors about either identifier are reported under the single "Skill" key in the
                // 400 body.
                ModelState.AddModelError("Skill", e);
                return BadRequest(ModelState);
            }
            catch (UnauthorizedAccessException e)
            {
                // Any UnauthorizedAccessException from the api is answered with 403 and no body.
                return StatusCode(HttpStatusCode.Forbidden);
            }

            // True gives 204. False gives 404 without distinguishing a missing skill, agent or
            // link.
            if(result)
                return StatusCode(HttpStatusCode.NoContent);
            else
                return NotFound();
        }
        #endregion
    }
}
