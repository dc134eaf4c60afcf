/*
 * Exposes administrative Web API endpoints for languages, the links between a language and an
 * agent, pause groups and qualifications. Each action takes the caller's name from
 * User.Identity.Name, passes it with the route and query values to the IAdminApi returned by
 * GetAdminApi, and turns the outcome into an HTTP status. The write actions share one pattern:
 * check ModelState and the body, then call the API inside a try that maps ArgumentException to 400
 * (with the exception added to ModelState) and UnauthorizedAccessException to 403. They then pick
 * 200, 201, 204 or 404 from the returned value or from a flag set in a callback. The read actions
 * return 404 when the API gives back null, and two PUT actions reuse the matching POST action so
 * both verbs behave the same.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using Belnolia.Api.Admin.Models;
using Belnolia.Api.Admin;
using Belnolia.Api.Annotations;
using Belnolia.Api.Core;
using Belnolia.Api.Models;
using Belnolia.Api.Core.Models;
using System.Net;

namespace Belnolia.Api
{
	public partial class AdminController : ApiController, IApiInterface, IApiUriBuilder
	{
		/// <summary>
		/// Creates a language from the request body and answers 201 with a Location header, or 400,
		/// 403 or 500 depending on which check or exception stops it first.
		/// </summary>
		[System.Web.Http.Route("languages")]
		[Description("Creates a language")]
		[SwaggerTag("Admin:Languages")]
		[SwaggerResponse(HttpStatusCode.Created, typeof(Language), Description = "Language created successfully")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
		[SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
		public IHttpActionResult PostLanguageCreate(
			[Description("Data specifying the properties of the language to create")] [System.Web.Http.FromBody] LanguageCreationData data,
			[Description("Related transaction")] [DefaultValue(null)] string transactionId = null)
		{
			// The try/finally makes sure the cleanup on data runs on every way out of this method,
			// including the early BadRequest returns and any exception the API call lets through.
			try
			{
				// Binding and validation errors are reported before the body is inspected, so a
				// malformed body yields 400 with the binder's messages rather than the checks
				// below.
				if (!ModelState.IsValid)
				{
					return BadRequest(ModelState);
				}

				// An absent body can still leave ModelState valid, so data is null-checked
				// separately; this case answers 500, not 400.
				if (data == null)
				{
					return InternalServerError();
				}

				// LanguageCode is the one field checked here; both null and "" are rejected with a
				// ModelState error under the "Language" key.
				if (String.IsNullOrEmpty(data.LanguageCode))
				{
					ModelState.AddModelError("Language", "Unspecified LanguageCode");
					return BadRequest(ModelState);
				}

				var api = GetAdminApi();
				Language result = null;
				try
				{
					// Only ArgumentException and UnauthorizedAccessException are handled below;
					// any other exception from CreateLanguage leaves the action after the finally
					// block has run.
					result = api.CreateLanguage(User.Identity.Name, transactionId, data);
				}
				catch (ArgumentException ex)
				{
					// The exception object itself is added to ModelState, so the 400 body carries
					// its details under the "Language" key.
					ModelState.AddModelError("Language", ex);
					return BadRequest(ModelState);
				}
				catch (UnauthorizedAccessException ex)
				{
					// A rights failure becomes a bare 403 with no body; the exception is not
					// reported further.
					return StatusCode(HttpStatusCode.Forbidden);
				}

				// CreatedAtRoute builds the Location header from the route named
				// AdminControllerGetLanguage, filling languageId with the Id of the language that
				// was just created.
				return CreatedAtRoute("AdminControllerGetLanguage", new { languageId = result.Id }, result);
			}
			finally
			{
				// Cleanup only happens when a body was bound; a null body skips it.
				if (data != null)
				{
					ApiHelper.RemoveModifiedProperties(data);
				}
			}
		}


		/// <summary>
		/// Creates or replaces the language at the given id and picks 200 or 201 based on what the
		/// API reports through a callback during the call.
		/// </summary>
		[System.Web.Http.Route("languages/{languageId}")]
		[Description("Create or replaces a language")]
		[SwaggerTag("Admin:Languages")]
		[SwaggerResponse(HttpStatusCode.OK, typeof (Language), Description = "Language replaced successfully")]
		[SwaggerResponse(HttpStatusCode.Created, typeof (Language), Description = "Language created successfully")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof (Exception), Description = "An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.BadRequest, typeof (InvalidModelStateModel), Description = "Invalid request")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
		[SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
		public IHttpActionResult PutLanguageCreateOrReplace(
			[Description("Unique identifier of the language")] string languageId,
			[Description("Data specifying the properties of the language to create or replace")] [System.Web.Http.FromBody] LanguageReplacementData data,
			[Description("Related transaction")] [DefaultValue(null)] string transactionId = null)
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

				// This flag is set only from inside the callback below; it stays false if the API
				// never calls it.
				bool exists = false;

				var api = GetAdminApi();
				Language result = null;
				try
				{
					// The callback records whether it received a non-null argument and always
					// returns true. Example: a non-null argument sets exists to true and the
					// action answers 200; a null argument, or no call at all, leaves it false and
					// the action answers 201.
					result = api.CreateOrReplaceLanguage(User.Identity.Name, transactionId, languageId, data, (arg) =>
					{
						exists = (arg != null);
						return true;
					});
				}
				catch (ArgumentException ex)
				{
					ModelState.AddModelError("Language", ex);
					return BadRequest(ModelState);
				}
				catch (UnauthorizedAccessException ex)
				{
					return StatusCode(HttpStatusCode.Forbidden);
				}

				// The status depends only on the flag, not on result, so a replace returns 200
				// with the updated language and no Location header.
				if(exists)
				{
					return Ok(result);
				}
				else
				{
					return CreatedAtRoute("AdminControllerGetLanguage", new { languageId = result.Id }, result);
				}
			}
			finally
			{
				if (data != null)
				{
					ApiHelper.RemoveModifiedProperties(data);
				}
			}
		}

		/// <summary>
		/// PUT on the collection route is handled exactly like POST, including validation, error
		/// mapping and cleanup, because it simply forwards to PostLanguageCreate.
		/// </summary>
		[System.Web.Http.Route("languages")]
		[Description("Creates a language")]
		[SwaggerTag("Admin:Languages")]
		[SwaggerResponse(HttpStatusCode.Created, typeof (Language), Description = "Language created successfully")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof (Exception), Description = "An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.BadRequest, typeof (InvalidModelStateModel), Description = "Invalid request")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
		[SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
		public IHttpActionResult PutLanguageCreate(
			[Description("Data specifying the properties of the language to create")] [System.Web.Http.FromBody] LanguageCreationData data,
			[Description("Related transaction")] [DefaultValue(null)] string transactionId = null)
		{
			return PostLanguageCreate(data, transactionId);
		}

		/// <summary>
		/// Deletes a language; cascade is passed to the API unchanged, and its boolean result picks
		/// 204 or 404.
		/// </summary>
		[System.Web.Http.Route("languages/{languageId}")]
		[Description("Deletes a language")]
		[SwaggerTag("Admin:Languages")]
		[SwaggerResponse(HttpStatusCode.NoContent, null, Description = "Language deleted successfully")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof (Exception), Description = "An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.BadRequest, typeof (InvalidModelStateModel), Description = "Invalid request")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
		[SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
		[SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Language not found")]
		public IHttpActionResult DeleteLanguage(
			[Description("Unique identifier of the language")] string languageId,
			[Description("Specifies if related items are affected.")] [DefaultValue(false)] bool cascade = false, [Description("Related transaction")] [DefaultValue(null)] string transactionId = null)
		{
			IAdminApi api = GetAdminApi();
			bool exists = false;

			try
			{
				// The callback accepts whatever it is given, so the outcome depends entirely on
				// the returned bool and on the two exceptions handled below.
				exists = api.DeleteLanguage(User.Identity.Name, transactionId, languageId, (obj) => true, cascade);
			}
			catch (ArgumentException ex)
			{
				ModelState.AddModelError("Language", ex);
				return BadRequest(ModelState);
			}
			catch (UnauthorizedAccessException ex)
			{
				return StatusCode(HttpStatusCode.Forbidden);
			}

			// A true result answers 204 with no body; false is reported as 404 Not Found.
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
		/// Lists the agents linked to a language; allowOutdated is passed through to the API, and a
		/// null result is reported as 404.
		/// </summary>
		[System.Web.Http.Route("languages/{languageId}/agents")]
		[Description("Gets the list of agents related to a language")]
		[SwaggerTag("Admin:Languages")]
		[SwaggerResponse(HttpStatusCode.OK, typeof (List<LanguageAgentSummary>), Description = "Operation completed successfully")]
		[SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Language not found")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof (Exception), Description = "An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
		public IHttpActionResult GetLanguageAgentsList(
			[Description("Unique identifier of the language")] string languageId,
			[Description("Specifies if outdated value are accepted.")] [DefaultValue(false)] bool allowOutdated = false)
		{
			var result = GetAdminApi().GetLanguageAgentsList(User.Identity.Name, languageId, allowOutdated);
			if (result == null)
			{
				return NotFound();
			}

			// The sequence is copied into a new List before it is returned, so it is fully
			// enumerated here, inside the action, before serialization begins.
			return Ok(new List<LanguageAgentSummary>(result));
		}

		/// <summary>
		/// Gets one language-agent link; this route name is the one the create-or-update action
		/// uses for its Location header.
		/// </summary>
		[System.Web.Http.Route("languages/{languageId}/agents/{agentId}", Name = "AdminControllerGetLanguageAgent")]
		[Description("Gets details on agent's knowledge about a language")]
		[SwaggerTag("Admin:Languages")]
		[SwaggerResponse(HttpStatusCode.OK, typeof (LanguageAgent), Description = "Operation completed successfully")]
		[SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Agent or language not found")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof (Exception), Description = "An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
		public IHttpActionResult GetLanguageAgent(
			[Description("Unique identifier of the language")] string languageId,
			[Description("Unique identifier of the agent")] string agentId,
			[Description("Specifies if outdated value are accepted.")] [DefaultValue(false)] bool allowOutdated = false)
		{
			// A null result answers 404 whether the language, the agent or the link between them
			// is missing, since only null is checked.
			var result = GetAdminApi().GetLanguageAgent(User.Identity.Name, languageId, agentId, allowOutdated);
			if (result == null)
			{
				return NotFound();
			}

			return Ok(result);
		}

		/// <summary>
		/// Creates or updates the knowledge link between an agent and a language, answering 201,
		/// 200, 404, 400 or 403.
		/// </summary>
		[System.Web.Http.Route("languages/{languageId}/agents/{agentId}")]
		[Description("Create or update agent's knowledge about a language")]
		[SwaggerTag("Admin:Languages")]
		[SwaggerResponse(HttpStatusCode.OK, typeof (LanguageAgent), Description = "Link between language and agent updated successfully")]
		[SwaggerResponse(HttpStatusCode.Created, typeof (LanguageAgent), Description = "Link between language and agent created successfully")]
		[SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Agent or language not found")]
		[SwaggerResponse(HttpStatusCode.BadRequest, typeof (InvalidModelStateModel), Description = "Invalid request")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof (Exception), Description = "An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
		[SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
		public IHttpActionResult PostLanguageAgentCreateOrUpdate(
			[Description("Unique identifier of the language")] string languageId,
			[Description("Unique identifier of the agent")] string agentId,
			[Description("Data specifying the properties to update")] [System.Web.Http.FromBody] LanguageAgentData data,
			[Description("Related transaction")] [DefaultValue(null)] string transactionId = null)
		{
			// The API instance is fetched before validation, unlike the language actions, but
			// nothing is called on it until the checks below pass.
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

			LanguageAgent result = null;
			try
			{
				// As in the language replace action, the callback's argument being non-null
				// decides between 200 and 201, and the callback always returns true.
				result = api.CreateOrUpdateLanguageAgent(User.Identity.Name, transactionId, languageId, agentId, data, (arg) =>
				{
					exists = (arg != null);
					return true;
				});
			}
			catch (ArgumentException ex)
			{
				ModelState.AddModelError("Language", ex);
				return BadRequest(ModelState);
			}
			catch (UnauthorizedAccessException ex)
			{
				return StatusCode(HttpStatusCode.Forbidden);
			}
			// A null result is checked before the flag, so a missing language or agent yields 404
			// even if the callback set exists.
			if (result == null)
			{
				return NotFound();
			}

			if (exists)
			{
				return Ok(result);
			}
			else
			{
				// The Location header reuses the languageId and agentId from the request route,
				// not values read from result.
				return CreatedAtRoute("AdminControllerGetLanguageAgent", new { languageId = languageId, agentId = agentId }, result);
			}
		}

		/// <summary>
		/// PUT behaves exactly like POST for this link because it forwards every argument to
		/// PostLanguageAgentCreateOrUpdate.
		/// </summary>
		[System.Web.Http.Route("languages/{languageId}/agents/{agentId}")]
		[Description("Create or replace agent's knowledge about a language")]
		[SwaggerTag("Admin:Languages")]
		[SwaggerResponse(HttpStatusCode.OK, typeof (LanguageAgent), Description = "Link between language and agent replaced successfully")]
		[SwaggerResponse(HttpStatusCode.Created, typeof (LanguageAgent), Description = "Link between language and agent created successfully")]
		[SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Agent or language not found")]
		[SwaggerResponse(HttpStatusCode.BadRequest, typeof (InvalidModelStateModel), Description = "Invalid request")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof (Exception), Description = "An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
		[SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
		public IHttpActionResult PutLanguageAgentCreateOrReplace(
			[Description("Unique identifier of the language")] string languageId,
			[Description("Unique identifier of the agent")] string agentId,
			[Description("Data specifying the properties to update")] [System.Web.Http.FromBody] LanguageAgentData data,
			[Description("Related transaction")] [DefaultValue(null)] string transactionId = null)
		{
			return PostLanguageAgentCreateOrUpdate(languageId, agentId, data, transactionId);
		}

		/// <summary>
		/// Removes the link between an agent and a language; the boolean returned by the API picks
		/// 204 or 404.
		/// </summary>
		[System.Web.Http.Route("languages/{languageId}/agents/{agentId}")]
		[Description("Remove agent's knowledge about a language")]
		[SwaggerTag("Admin:Languages")]
		[SwaggerResponse(HttpStatusCode.NoContent, null, Description = "Link between language and agent removed successfully")]
		[SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Agent or language not found")]
		[SwaggerResponse(HttpStatusCode.BadRequest, typeof (InvalidModelStateModel), Description = "Invalid request")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof (Exception), Description = "An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
		[SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
		public IHttpActionResult DeleteLanguageAgentCreateOrReplace(
			[Description("Unique identifier of the language")] string languageId,
			[Description("Unique identifier of the agent")] string agentId,
			[Description("Related transaction")] [DefaultValue(null)] string transactionId = null)
		{
			IAdminApi api = GetAdminApi();

			bool exists = false;

			bool result = false;
			try
			{
				// The callback sets exists and returns true, but the status below is chosen from
				// result alone.
				result = api.DeleteLanguageAgent(User.Identity.Name, transactionId, languageId, agentId, (arg) =>
				{
					exists = (arg != null);
					return true;
				});
			}
			catch (ArgumentException ex)
			{
				ModelState.AddModelError("Language", ex);
				return BadRequest(ModelState);
			}
			catch (UnauthorizedAccessException ex)
			{
				return StatusCode(HttpStatusCode.Forbidden);
			}
			// True means the link was removed (204); false is reported as 404 Not Found.
			if (result)
			{
				return StatusCode(HttpStatusCode.NoContent);
			}
			else
			{
				return NotFound();
			}
		}

		/// <summary>
		/// Gets the list of pause groups
		/// </summary>
		/// <param name="fromMarker">Starting item (allowing pagination)</param>
		/// <param name="allowOutdated">Specifies if outdated value are accepted.</param>
		/// <returns></returns>
		[System.Web.Http.Route("pausegroups")]
		[Description("Gets a list of pause groups")]
		[SwaggerTag("Admin:Pause groups")]
		[SwaggerResponse(HttpStatusCode.OK, typeof (List<PauseGroupSummary>), Description = "Operation completed successfully")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof (Exception), Description = "An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
		public IHttpActionResult GetPauseGroupsList(
			[Description("Starting item (allowing pagination)")] [DefaultValue(null)] string fromMarker = null,
			[Description("Specifies if outdated value are accepted.")] [DefaultValue(false)] bool allowOutdated = false)
		{
			// Only the caller name and allowOutdated reach the API; a null result becomes 404, and
			// any other result is copied into a List for the response.
			var result = GetAdminApi().GetPauseGroupsList(User.Identity.Name, allowOutdated);
			if (result == null)
			{
				return NotFound();
			}

			return Ok(new List<PauseGroupSummary>(result));
		}

		[System.Web.Http.Route("pausegroups/{pauseGroupId}", Name = "AdminControllerGetPauseGroup")]
		[Description("Gets detailed information about a pause group")]
		[SwaggerTag("Admin:Pause groups")]
		[SwaggerResponse(HttpStatusCode.OK, typeof (PauseGroup), Description = "Operation completed successfully")]
		[SwaggerResponse(HttpStatusCode.NotFound, null, Description = "PauseGroup not found")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof (Exception), Description = "An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
		public IHttpActionResult GetPauseGroup(
			[Description("Unique identifier of the pause group")] string pauseGroupId,
			[Description("Specifies if outdated value are accepted.")] [DefaultValue(false)] bool allowOutdated = false)
		{
			// Returns the pause group as the API gives it, or 404 when the API returns null.
			var result = GetAdminApi().GetPauseGroup(User.Identity.Name, pauseGroupId, allowOutdated);
			if (result == null)
			{
				return NotFound();
			}

			return Ok(result);
		}

		[System.Web.Http.Route("pausegroups/{pauseGroupId}/pauses")]
		[Description("Gets the list of pauses related to the specified pause group")]
		[SwaggerTag("Admin:Pause groups")]
		[SwaggerResponse(HttpStatusCode.OK, typeof (List<PauseGroupSummary>), Description = "Operation completed successfully")]
		[SwaggerResponse(HttpStatusCode.NotFound, null, Description = "PauseGroup not found")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof (Exception), Description = "An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
		public IHttpActionResult GetPauseGroupsMembers(
			[Description("Unique identifier of the pause group")] string pauseGroupId,
			[Description("Specifies if outdated value are accepted.")] [DefaultValue(false)] bool allowOutdated = false)
		{
			// The sequence is counted once here and enumerated again when it is serialized.
			var result = GetAdminApi().GetPauseGroupMembers(User.Identity.Name, pauseGroupId, allowOutdated);
			// An empty member list is treated the same as a missing pause group, so a group with
			// no pauses answers 404 rather than an empty array.
			if (result == null || result.Count() == 0)
			{
				return NotFound();
			}

			return Ok(result);
		}
		[System.Web.Http.Route("qualifications")]
		[Description("Gets a list of qualifications")]
		[SwaggerTag("Admin:Qualifications")]
		[SwaggerResponse(HttpStatusCode.OK, typeof (List<QualificationSummary>), Description = "Operation completed successfully")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof (Exception), Description = "An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
		public IHttpActionResult GetQualificationsList(
			[Description("Starting item (allowing pagination)")] [DefaultValue(null)] string fromMarker = null, [DefaultValue(false)] bool allowOutdated = false)
		{
			// As with pause groups, only the caller name and allowOutdated are passed on; null
			// gives 404, otherwise the items are copied into a List.
			var result = GetAdminApi().GetQualificationsList(User.Identity.Name, allowOutdated);
			if (result == null)
			{
				return NotFound();
			}

			return Ok(new List<QualificationSummary>(result));
		}

		[System.Web.Http.Route("qualifications/{qualificationId}", Name = "AdminControllerGetQualification")]
		[Description("Gets detailed information about a qualification")]
		[SwaggerTag("Admin:Qualifications")]
		[SwaggerResponse(HttpStatusCode.OK, typeof (Qualification), Description = "Operation completed successfully")]
		[SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Qualification not found")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof (Exception), Description = "An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
		public IHttpActionResult GetQualification(
			[Description("Unique identifier of the qualification")] string qualificationId,
			[DefaultValue(false)] bool includeChildren = false, [DefaultValue(false)] bool allowOutdated = false)
		{
			// includeChildren and allowOutdated go to the API unchanged; a null result is reported
			// as 404.
			var result = GetAdminApi().GetQualification(User.Identity.Name, qualificationId, includeChildren, allowOutdated);
			if (result == null)
			{
				return NotFound();
			}

			return Ok(result);
		}


	}
}
