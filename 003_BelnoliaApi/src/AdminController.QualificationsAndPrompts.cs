using System;
using System.ComponentModel;
using System.Web.Http;
using Belnolia.Api.Annotations;

namespace Belnolia.Api
{
	/// <summary>Admin API</summary>
	public partial class AdminController : ApiController, IApiInterface, Admin.IApiUriBuilder
	{
	
		/// <summary>Updates a qualification</summary>
		/// <param name="qualificationId">Unique identifier of the qualification</param>
		/// <param name="data">Data specifying the properties to update</param>
		/// <param name="transactionId">Related transaction</param>
		/// <returns>Qualification updated successfully</returns>
		/// <response code="200">Qualification updated successfully</response>
		/// <response code="404">Qualification not found</response>
		/// <response code="500">An unexpected error condition occured</response>
		/// <response code="400">Invalid request</response>
		/// <response code="401">Authentication required</response>
		/// <response code="403">The server refuses to fulfill the request (rights)</response>
		[Route("qualifications/{qualificationId}"), SwaggerTag("Admin:Qualifications"), SwaggerResponse(System.Net.HttpStatusCode.OK, typeof(Admin.Models.Qualification), Description = "Qualification updated successfully"), SwaggerResponse(System.Net.HttpStatusCode.NotFound, null, Description = "Qualification not found"), SwaggerResponse(System.Net.HttpStatusCode.InternalServerError, typeof(System.Exception), Description = "An unexpected error condition occured"), SwaggerResponse(System.Net.HttpStatusCode.BadRequest, typeof(Core.InvalidModelStateModel), Description = "Invalid request"), SwaggerResponse(System.Net.HttpStatusCode.Unauthorized, null, Description = "Authentication required"), SwaggerResponse(System.Net.HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)"), Description("Updates a qualification")]
		public IHttpActionResult PostQualificationUpdate([Description("Unique identifier of the qualification")] string qualificationId, [FromBody, Description("Data specifying the properties to update")] Admin.Models.QualificationData data, [Description("Related transaction"), DefaultValue(null)] string transactionId = null)
		{
			try
			{
				// Binding and validation errors are reported as 400 with the ModelState contents,
				// before the body or the admin API is used.
				if (!ModelState.IsValid) return BadRequest(ModelState);
				if (data == null) return InternalServerError();
				var exists = false;
				var adminApi = GetAdminApi();
				Admin.Models.Qualification result = null;
				try {
					// The callback is handed the qualification looked up for qualificationId, and
					// exists records whether it was non-null. That flag alone picks 200 or 404
					// below, so the returned result is not what signals "not found".
					result = adminApi.UpdateQualification(User.Identity.Name, transactionId, qualificationId, data, (x) => { exists = x != null; return true; });
				}
				catch (ArgumentException ex) {
					// An ArgumentException from the admin API becomes a 400, with the exception
					// recorded under the "Qualification" key. An UnauthorizedAccessException
					// becomes a 403. Any other exception propagates out of the action, which is
					// the documented 500 case.
					ModelState.AddModelError("Qualification", ex);
					return BadRequest(ModelState);
				}
				catch (UnauthorizedAccessException ) { return StatusCode(System.Net.HttpStatusCode.Forbidden); }

				// 200 with the updated qualification only when the callback saw an existing item.
				// Otherwise the answer is 404 and result is not returned.
				if (exists) return Ok(result);
				return NotFound();
			}
			finally {
				// This runs on every exit path, including the early 400 and 403 returns and any
				// exception that escapes, so the modified-property state on data is cleared after
				// each request. The null check covers a request with no body, where binding leaves
				// data null.
				if (data != null) Admin.ApiHelper.RemoveModifiedProperties(data);
			}
		}
	
		/// <summary>Creates a qualification</summary>
		/// <param name="data">Data specifying the properties of the qualification to create</param>
		/// <param name="transactionId">Related transaction</param>
		/// <returns>Qualification created successfully</returns>
		/// <response code="201">Qualification created successfully</response>
		/// <response code="500">An unexpected error condition occured</response>
		/// <response code="400">Invalid request</response>
		/// <response code="401">Authentication required</response>
		/// <response code="403">The server refuses to fulfill the request (rights)</response>
		[Route("qualifications"), SwaggerTag("Admin:Qualifications"), SwaggerResponse(System.Net.HttpStatusCode.Created, typeof(Admin.Models.Qualification), Description = "Qualification created successfully"), SwaggerResponse(System.Net.HttpStatusCode.InternalServerError, typeof(System.Exception), Description = "An unexpected error condition occured"), SwaggerResponse(System.Net.HttpStatusCode.BadRequest, typeof(Core.InvalidModelStateModel), Description = "Invalid request"), SwaggerResponse(System.Net.HttpStatusCode.Unauthorized, null, Description = "Authentication required"), SwaggerResponse(System.Net.HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)"), Description("Creates a qualification")]
		public IHttpActionResult PostQualificationCreate([FromBody, Description("Data specifying the properties of the qualification to create")] Admin.Models.QualificationCreationData data, [Description("Related transaction"), DefaultValue(null)] string transactionId = null)
		{
			try
			{
				if (!ModelState.IsValid) return BadRequest(ModelState);
				if (data == null) return InternalServerError();
				var adminApi = GetAdminApi();
				Admin.Models.Qualification result = null;
				try {
					// No existence callback here, because creation has no "not found" case. The
					// answer is either 201 or one of the error codes.
					result = adminApi.CreateQualification(User.Identity.Name, transactionId, data);
				}
				catch (ArgumentException ex) {
					ModelState.AddModelError("Qualification", ex);
					return BadRequest(ModelState);
				}
				catch (UnauthorizedAccessException ) { return StatusCode(System.Net.HttpStatusCode.Forbidden); }

				// The route name must match the Name given on the qualification read route, or the
				// Location header cannot be generated. The header is built from the id the admin
				// API assigned, not from anything in the request.
				return CreatedAtRoute("AdminControllerGetQualification", new { qualificationId = result.Id }, result);
			}
			finally {
				if (data != null) Admin.ApiHelper.RemoveModifiedProperties(data);
			}
		}
	
		/// <summary>Create or replaces a qualification</summary>
		/// <param name="qualificationId">Unique identifier of the qualification</param>
		/// <param name="data">Data specifying the properties of the qualification to create or replace</param>
		/// <param name="transactionId">Related transaction</param>
		/// <returns>Qualification replaced successfully</returns>
		/// <response code="200">Qualification replaced successfully</response>
		/// <response code="201">Qualification created successfully</response>
		/// <response code="500">An unexpected error condition occured</response>
		/// <response code="400">Invalid request</response>
		/// <response code="401">Authentication required</response>
		/// <response code="403">The server refuses to fulfill the request (rights)</response>
		[Route("qualifications/{qualificationId}"), SwaggerTag("Admin:Qualifications"), SwaggerResponse(System.Net.HttpStatusCode.OK, typeof(Admin.Models.Qualification), Description = "Qualification replaced successfully"), SwaggerResponse(System.Net.HttpStatusCode.Created, typeof(Admin.Models.Qualification), Description = "Qualification created successfully"), SwaggerResponse(System.Net.HttpStatusCode.InternalServerError, typeof(System.Exception), Description = "An unexpected error condition occured"), SwaggerResponse(System.Net.HttpStatusCode.BadRequest, typeof(Core.InvalidModelStateModel), Description = "Invalid request"), SwaggerResponse(System.Net.HttpStatusCode.Unauthorized, null, Description = "Authentication required"), SwaggerResponse(System.Net.HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)"), Description("Create or replaces a qualification")]
		public IHttpActionResult PutQualificationCreateOrReplace([Description("Unique identifier of the qualification")] string qualificationId, [FromBody, Description("Data specifying the properties of the qualification to create or replace")] Admin.Models.QualificationCreationData data, [Description("Related transaction"), DefaultValue(null)] string transactionId = null)
		{
			try
			{
				if (!ModelState.IsValid) return BadRequest(ModelState);
				if (data == null) return InternalServerError();
				var exists = false;
				var adminApi = GetAdminApi();
				Admin.Models.Qualification result = null;
				try {
					// As in the update, exists is set only through the callback. It tells apart
					// replacing an existing qualification from creating a new one under the given
					// id.
					result = adminApi.CreateOrReplaceQualification(User.Identity.Name, transactionId, qualificationId, data, (x) => { exists = x != null; return true; });
				}
				catch (ArgumentException ex) {
					ModelState.AddModelError("Qualification", ex);
					return BadRequest(ModelState);
				}
				catch (UnauthorizedAccessException ) { return StatusCode(System.Net.HttpStatusCode.Forbidden); }

				// An existing item that was replaced gives 200 with the body only. A new item
				// gives 201 with a Location header pointing at the read route for result.Id.
				if (exists) return Ok(result);
				return CreatedAtRoute("AdminControllerGetQualification", new { qualificationId = result.Id }, result);
			}
			finally {
				if (data != null) Admin.ApiHelper.RemoveModifiedProperties(data);
			}
		}
	
		/// <summary>Creates a qualification</summary>
		/// <param name="data">Data specifying the properties of the qualification to create</param>
		/// <param name="transactionId">Related transaction</param>
		/// <returns>Qualification created successfully</returns>
		/// <response code="201">Qualification created successfully</response>
		/// <response code="500">An unexpected error condition occured</response>
		/// <response code="400">Invalid request</response>
		/// <response code="401">Authentication required</response>
		/// <response code="403">The server refuses to fulfill the request (rights)</response>
		[Route("qualifications"), SwaggerTag("Admin:Qualifications"), SwaggerResponse(System.Net.HttpStatusCode.Created, typeof(Admin.Models.Qualification), Description = "Qualification created successfully"), SwaggerResponse(System.Net.HttpStatusCode.InternalServerError, typeof(System.Exception), Description = "An unexpected error condition occured"), SwaggerResponse(System.Net.HttpStatusCode.BadRequest, typeof(Core.InvalidModelStateModel), Description = "Invalid request"), SwaggerResponse(System.Net.HttpStatusCode.Unauthorized, null, Description = "Authentication required"), SwaggerResponse(System.Net.HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)"), Description("Creates a qualification")]
		public IHttpActionResult PutQualificationCreate([FromBody, Description("Data specifying the properties of the qualification to create")] Admin.Models.QualificationCreationData data, [Description("Related transaction"), DefaultValue(null)] string transactionId = null) { return PostQualificationCreate(data, transactionId); }
	
		/// <summary>Deletes a qualification</summary>
		/// <param name="qualificationId">Unique identifier of the qualification</param>
		/// <param name="cascade">Specifies if related items are affected.</param>
		/// <param name="transactionId">Related transaction</param>
		/// <returns>Qualification deleted successfully</returns>
		/// <response code="204">Qualification deleted successfully</response>
		/// <response code="500">An unexpected error condition occured</response>
		/// <response code="400">Invalid request</response>
		/// <response code="401">Authentication required</response>
		/// <response code="403">The server refuses to fulfill the request (rights)</response>
		/// <response code="404">Qualification not found</response>
		[Route("qualifications/{qualificationId}"), SwaggerTag("Admin:Qualifications"), SwaggerResponse(System.Net.HttpStatusCode.NoContent, null, Description = "Qualification deleted successfully"), SwaggerResponse(System.Net.HttpStatusCode.InternalServerError, typeof(System.Exception), Description = "An unexpected error condition occured"), SwaggerResponse(System.Net.HttpStatusCode.BadRequest, typeof(Core.InvalidModelStateModel), Description = "Invalid request"), SwaggerResponse(System.Net.HttpStatusCode.Unauthorized, null, Description = "Authentication required"), SwaggerResponse(System.Net.HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)"), SwaggerResponse(System.Net.HttpStatusCode.NotFound, null, Description = "Qualification not found"), Description("Deletes a qualification")]
		public IHttpActionResult DeleteQualification([Description("Unique identifier of the qualification")] string qualificationId, [Description("Specifies if related items are affected."), DefaultValue(false)] bool cascade = false, [Description("Related transaction"), DefaultValue(null)] string transactionId = null)
		{
			// Delete takes no body, so there is no ModelState check and no finally block to clear
			// modified properties.
			var adminApi = GetAdminApi();
			var deleted = false;
			try {
				// The callback always answers true and reports nothing, so the outcome depends
				// only on the returned flag. cascade is passed straight through and defaults to
				// false when the query omits it.
				deleted = adminApi.DeleteQualification(User.Identity.Name, transactionId, qualificationId, (x) => { return true; }, cascade);
			}
			catch (ArgumentException ex) {
				// Argument errors map to 400 under the "Qualification" key, and missing rights map
				// to 403, the same mapping the other write actions use.
				ModelState.AddModelError("Qualification", ex);
				return BadRequest(ModelState);
			}
			catch (UnauthorizedAccessException ) { return StatusCode(System.Net.HttpStatusCode.Forbidden); }

			// A true result gives 204 with no body. A false result is reported as 404, so "not
			// found" and "nothing deleted" look the same to the caller.
			if (deleted) return StatusCode(System.Net.HttpStatusCode.NoContent);
			return NotFound();
		}
	
		/// <summary>Gets a list of prompts</summary>
		/// <param name="fromMarker">Starting item (allowing pagination)</param>
		/// <param name="allowOutdated">If true, return outdated (superseded) versions of the prompt</param>
		/// <returns>Operation completed successfully</returns>
		/// <response code="200">Operation completed successfully</response>
		/// <response code="500">An unexpected error condition occured</response>
		/// <response code="401">Authentication required</response>
		[Route("prompts"), SwaggerTag("Admin:Prompts"), SwaggerResponse(System.Net.HttpStatusCode.OK, typeof(Models.List<Admin.Models.PromptSummary>), Description = "Operation completed successfully"), SwaggerResponse(System.Net.HttpStatusCode.InternalServerError, typeof(System.Exception), Description = "An unexpected error condition occured"), SwaggerResponse(System.Net.HttpStatusCode.Unauthorized, null, Description = "Authentication required"), Description("Gets a list of prompts")]
		public IHttpActionResult GetPromptsList([Description("Starting item (allowing pagination)"), DefaultValue(null)] string fromMarker = null, [DefaultValue(false)] bool allowOutdated = false)
		{
			// The user name and allowOutdated go to the admin API. A null list is answered with
			// 404, and any non-null list, including an empty one, is wrapped in Models.List and
			// returned with 200.
			var result = GetAdminApi().GetPromptsList(User.Identity.Name, allowOutdated);
			if (result == null) return NotFound();
			return Ok(new Models.List<Admin.Models.PromptSummary>(result));
		}
	
		/// <summary>Gets detailed information about a prompt</summary>
		/// <param name="promptId">Unique identifier of the prompt</param>
		/// <param name="allowOutdated">If true, return outdated (superseded) versions of the prompt</param>
		/// <returns>Operation completed successfully</returns>
		/// <response code="200">Operation completed successfully</response>
		/// <response code="404">Prompt not found</response>
		/// <response code="500">An unexpected error condition occured</response>
		/// <response code="401">Authentication required</response>
		[Route("prompts/{promptId}", Name = "AdminControllerGetPrompt"), SwaggerTag("Admin:Prompts"), SwaggerResponse(System.Net.HttpStatusCode.OK, typeof(Admin.Models.Prompt), Description = "Operation completed successfully"), SwaggerResponse(System.Net.HttpStatusCode.NotFound, null, Description = "Prompt not found"), SwaggerResponse(System.Net.HttpStatusCode.InternalServerError, typeof(System.Exception), Description = "An unexpected error condition occured"), SwaggerResponse(System.Net.HttpStatusCode.Unauthorized, null, Description = "Authentication required"), Description("Gets detailed information about a prompt")]
		public IHttpActionResult GetPrompt([Description("Unique identifier of the prompt")] string promptId, [DefaultValue(false)] bool allowOutdated = false)
		{
			// A null prompt gives 404. With allowOutdated false, whether superseded versions count
			// as found is decided by the admin API.
			var result = GetAdminApi().GetPrompt(User.Identity.Name, promptId, allowOutdated);
			if (result == null) return NotFound();
			return Ok(result);
		}
	
		/// <summary>Updates a prompt</summary>
		/// <param name="promptId">Unique identifier of the prompt</param>
		/// <param name="data">Data specifying the properties to update</param>
		/// <param name="transactionId">Related transaction</param>
		/// <returns>Prompt updated successfully</returns>
		/// <response code="200">Prompt updated successfully</response>
		/// <response code="404">Prompt not found</response>
		/// <response code="500">An unexpected error condition occured</response>
		/// <response code="400">Invalid request</response>
		/// <response code="401">Authentication required</response>
		/// <response code="403">The server refuses to fulfill the request (rights)</response>
		[Route("prompts/{promptId}"), SwaggerTag("Admin:Prompts"), SwaggerResponse(System.Net.HttpStatusCode.OK, typeof(Admin.Models.Prompt), Description = "Prompt updated successfully"), SwaggerResponse(System.Net.HttpStatusCode.NotFound, null, Description = "Prompt not found"), SwaggerResponse(System.Net.HttpStatusCode.InternalServerError, typeof(System.Exception), Description = "An unexpected error condition occured"), SwaggerResponse(System.Net.HttpStatusCode.BadRequest, typeof(Core.InvalidModelStateModel), Description = "Invalid request"), SwaggerResponse(System.Net.HttpStatusCode.Unauthorized, null, Description = "Authentication required"), SwaggerResponse(System.Net.HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)"), Description("Updates a prompt")]
		public IHttpActionResult PostPromptUpdate([Description("Unique identifier of the prompt")] string promptId, [FromBody, Description("Data specifying the properties to update")] Admin.Models.PromptData data, [Description("Related transaction"), DefaultValue(null)] string transactionId = null)
		{
			try
			{
				if (!ModelState.IsValid) return BadRequest(ModelState);
				if (data == null) return InternalServerError();
				var exists = false;
				var adminApi = GetAdminApi();
				Admin.Models.Prompt result = null;
				try {
					// exists reflects whether a prompt with promptId was found, the same pattern
					// as the qualification update.
					result = adminApi.UpdatePrompt(User.Identity.Name, transactionId, promptId, data, (x) => { exists = x != null; return true; });
				}
				catch (ArgumentException ex) {
					// Prompt argument errors are recorded under the "Prompt" key rather than
					// "Qualification".
					ModelState.AddModelError("Prompt", ex);
					return BadRequest(ModelState);
				}
				catch (UnauthorizedAccessException ) { return StatusCode(System.Net.HttpStatusCode.Forbidden); }

				if (exists) {
					// An updated prompt that has a parent is answered with a redirect to the child
					// route instead of 200. The route values are named promptId for the parent and
					// childId for the child, as in the "AdminControllerGetPromptChild" route
					// template. This path uses promptId as sent in the request.
					if (result.Parent != null) return RedirectToRoute("AdminControllerGetPromptChild", new { promptId = result.Parent.Id, childId = promptId });
					return Ok(result);
				}
				// Reached only when the callback saw no existing prompt, whatever result holds.
				return NotFound();
			}
			finally {
				if (data != null) Admin.ApiHelper.RemoveModifiedProperties(data);
			}
		}
	
		/// <summary>Creates a prompt</summary>
		/// <param name="data">Data specifying the properties of the prompt to create</param>
		/// <param name="transactionId">Related transaction</param>
		/// <returns>Prompt created successfully</returns>
		/// <response code="201">Prompt created successfully</response>
		/// <response code="500">An unexpected error condition occured</response>
		/// <response code="400">Invalid request</response>
		/// <response code="401">Authentication required</response>
		/// <response code="403">The server refuses to fulfill the request (rights)</response>
		[Route("prompts"), SwaggerTag("Admin:Prompts"), SwaggerResponse(System.Net.HttpStatusCode.Created, typeof(Admin.Models.Prompt), Description = "Prompt created successfully"), SwaggerResponse(System.Net.HttpStatusCode.InternalServerError, typeof(System.Exception), Description = "An unexpected error condition occured"), SwaggerResponse(System.Net.HttpStatusCode.BadRequest, typeof(Core.InvalidModelStateModel), Description = "Invalid request"), SwaggerResponse(System.Net.HttpStatusCode.Unauthorized, null, Description = "Authentication required"), SwaggerResponse(System.Net.HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)"), Description("Creates a prompt")]
		public IHttpActionResult PostPromptCreate([FromBody, Description("Data specifying the properties of the prompt to create")] Admin.Models.PromptCreationData data, [Description("Related transaction"), DefaultValue(null)] string transactionId = null)
		{
			try
			{
				if (!ModelState.IsValid) return BadRequest(ModelState);
				if (data == null) return InternalServerError();
				var adminApi = GetAdminApi();
				Admin.Models.Prompt result = null;
				try {
					// Creation has no existence callback. The answer is a redirect, a 201, or an
					// error code.
					result = adminApi.CreatePrompt(User.Identity.Name, transactionId, data);
				}
				catch (ArgumentException ex) {
					ModelState.AddModelError("Prompt", ex);
					return BadRequest(ModelState);
				}
				catch (UnauthorizedAccessException ) { return StatusCode(System.Net.HttpStatusCode.Forbidden); }

				// A new child prompt is answered with a redirect to its location under the parent,
				// not with 201 and a body. The child id here comes from result.Id, the id assigned
				// by the admin API.
				if (result.Parent != null) return RedirectToRoute("AdminControllerGetPromptChild", new { promptId = result.Parent.Id, childId = result.Id });
				// A prompt without a parent gets 201 with a Location header built from the
				// "AdminControllerGetPrompt" route name declared on GetPrompt, so renaming that
				// route breaks this line.
				return CreatedAtRoute("AdminControllerGetPrompt", new { promptId = result.Id }, result);
			}
			finally {
				if (data != null) Admin.ApiHelper.RemoveModifiedProperties(data);
			}
		}
	
		/// <summary>Create or replaces a prompt</summary>
		/// <param name="promptId">Unique identifier of the prompt</param>
		/// <param name="data">Data specifying the properties of the prompt to create or replace</param>
		/// <param name="transactionId">Related transaction</param>
		/// <returns>Prompt replaced successfully</returns>
		/// <response code="200">Prompt replaced successfully</response>
		/// <response code="201">Prompt created successfully</response>
		/// <response code="500">An unexpected error condition occured</response>
		/// <response code="400">Invalid request</response>
		/// <response code="401">Authentication required</response>
		/// <response code="403">The server refuses to fulfill the request (rights)</response>
		[Route("prompts/{promptId}"), SwaggerTag("Admin:Prompts"), SwaggerResponse(System.Net.HttpStatusCode.OK, typeof(Admin.Models.Prompt), Description = "Prompt replaced successfully"), SwaggerResponse(System.Net.HttpStatusCode.Created, typeof(Admin.Models.Prompt), Description = "Prompt created successfully"), SwaggerResponse(System.Net.HttpStatusCode.InternalServerError, typeof(System.Exception), Description = "An unexpected error condition occured"), SwaggerResponse(System.Net.HttpStatusCode.BadRequest, typeof(Core.InvalidModelStateModel), Description = "Invalid request"), SwaggerResponse(System.Net.HttpStatusCode.Unauthorized, null, Description = "Authentication required"), SwaggerResponse(System.Net.HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)"), Description("Create or replaces a prompt")]
		public IHttpActionResult PutPromptCreateOrReplace([Description("Unique identifier of the prompt")] string promptId, [FromBody, Description("Data specifying the properties of the prompt to create or replace")] Admin.Models.PromptCreationData data, [Description("Related transaction"), DefaultValue(null)] string transactionId = null)
		{
			try
			{
				if (!ModelState.IsValid) return BadRequest(ModelState);
				if (data == null) return InternalServerError();
				var exists = false;
				var adminApi = GetAdminApi();
				Admin.Models.Prompt result = null;
				try {
					// exists records whether a prompt already existed under promptId before the
					// create-or-replace.
					result = adminApi.CreateOrReplacePrompt(User.Identity.Name, transactionId, promptId, data, (x) => { exists = x != null; return true; });
				}
				catch (ArgumentException ex) {
					ModelState.AddModelError("Prompt", ex);
					return BadRequest(ModelState);
				}
				catch (UnauthorizedAccessException ) { return StatusCode(System.Net.HttpStatusCode.Forbidden); }

				// The parent check comes before the exists check, so a child prompt is always
				// redirected, whether it was replaced or newly created. Only prompts without a
				// parent get 200 or 201.
				if (result.Parent != null) return RedirectToRoute("AdminControllerGetPromptChild", new { promptId = result.Parent.Id, childId = result.Id });
				if (exists) return Ok(result);
				// A newly created top-level prompt gets 201 pointing at the read route for
				// result.Id.
				return CreatedAtRoute("AdminControllerGetPrompt", new { promptId = result.Id }, result);
			}
			finally {
				if (data != null) Admin.ApiHelper.RemoveModifiedProperties(data);
			}
		}
	
		/// <summary>Creates a prompt</summary>
		/// <param name="data">Data specifying the properties of the prompt to create</param>
		/// <param name="transactionId">Related transaction</param>
		/// <returns>Prompt created successfully</returns>
		/// <response code="201">Prompt created successfully</response>
		/// <response code="500">An unexpected error condition occured</response>
		/// <response code="400">Invalid request</response>
		/// <response code="401">Authentication required</response>
		/// <response code="403">The server refuses to fulfill the request (rights)</response>
		[Route("prompts"), SwaggerTag("Admin:Prompts"), SwaggerResponse(System.Net.HttpStatusCode.Created, typeof(Admin.Models.Prompt), Description = "Prompt created successfully"), SwaggerResponse(System.Net.HttpStatusCode.InternalServerError, typeof(System.Exception), Description = "An unexpected error condition occured"), SwaggerResponse(System.Net.HttpStatusCode.BadRequest, typeof(Core.InvalidModelStateModel), Description = "Invalid request"), SwaggerResponse(System.Net.HttpStatusCode.Unauthorized, null, Description = "Authentication required"), SwaggerResponse(System.Net.HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)"), Description("Creates a prompt")]
		public IHttpActionResult PutPromptCreate([FromBody, Description("Data specifying the properties of the prompt to create")] Admin.Models.PromptCreationData data, [Description("Related transaction"), DefaultValue(null)] string transactionId = null) { return PostPromptCreate(data, transactionId); }
	
		/// <summary>Deletes a prompt</summary>
		/// <param name="promptId">Unique identifier of the prompt</param>
		/// <param name="cascade">Specifies if related items are affected.</param>
		/// <param name="transactionId">Related transaction</param>
		/// <returns>Prompt deleted successfully</returns>
		/// <response code="204">Prompt deleted successfully</response>
		/// <response code="500">An unexpected error condition occured</response>
		/// <response code="400">Invalid request</response>
		/// <response code="401">Authentication required</response>
		/// <response code="403">The server refuses to fulfill the request (rights)</response>
		/// <response code="404">Prompt not found</response>
		[Route("prompts/{promptId}"), SwaggerTag("Admin:Prompts"), SwaggerResponse(System.Net.HttpStatusCode.NoContent, null, Description = "Prompt deleted successfully"), SwaggerResponse(System.Net.HttpStatusCode.InternalServerError, typeof(System.Exception), Description = "An unexpected error condition occured"), SwaggerResponse(System.Net.HttpStatusCode.BadRequest, typeof(Core.InvalidModelStateModel), Description = "Invalid request"), SwaggerResponse(System.Net.HttpStatusCode.Unauthorized, null, Description = "Authentication required"), SwaggerResponse(System.Net.HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)"), SwaggerResponse(System.Net.HttpStatusCode.NotFound, null, Description = "Prompt not found"), Description("Deletes a prompt")]
		public IHttpActionResult DeletePrompt([Description("Unique identifier of the prompt")] string promptId, [Description("Specifies if related items are affected."), DefaultValue(false)] bool cascade = false, [Description("Related transaction"), DefaultValue(null)] string transactionId = null)
		{
			var adminApi = GetAdminApi();
			var deleted = false;
			try {
				// The callback always answers true. The outcome comes only from the returned flag,
				// and cascade defaults to false.
				deleted = adminApi.DeletePrompt(User.Identity.Name, transactionId, promptId, (x) => { return true; }, cascade);
			}
			catch (ArgumentException ex) {
				// Argument errors become 400 under the "Prompt" key. Missing rights give 403.
				ModelState.AddModelError("Prompt", ex);
				return BadRequest(ModelState);
			}
			catch (UnauthorizedAccessException ) { return StatusCode(System.Net.HttpStatusCode.Forbidden); }

			// true gives 204 with no body, and false gives 404.
			if (deleted) return StatusCode(System.Net.HttpStatusCode.NoContent);
			return NotFound();
		}
	
		/// <summary>Gets the children of prompt</summary>
		/// <param name="promptId">Unique identifier of the prompt</param>
		/// <param name="allowOutdated">If true, return outdated (superseded) versions of the prompt</param>
		/// <returns>Operation completed successfully</returns>
		/// <response code="200">Operation completed successfully</response>
		/// <response code="404">Prompt not found</response>
		/// <response code="500">An unexpected error condition occured</response>
		/// <response code="401">Authentication required</response>
		[Route("prompts/{promptId}/children"), SwaggerTag("Admin:Prompts"), SwaggerResponse(System.Net.HttpStatusCode.OK, typeof(Models.List<Admin.Models.PromptSummary>), Description = "Operation completed successfully"), SwaggerResponse(System.Net.HttpStatusCode.NotFound, null, Description = "Prompt not found"), SwaggerResponse(System.Net.HttpStatusCode.InternalServerError, typeof(System.Exception), Description = "An unexpected error condition occured"), SwaggerResponse(System.Net.HttpStatusCode.Unauthorized, null, Description = "Authentication required"), Description("Gets the children of prompt")]
		public IHttpActionResult GetPromptChildrenList([Description("Unique identifier of the prompt")] string promptId, [DefaultValue(false)] bool allowOutdated = false)
		{
			// A null list means the parent prompt was not found and gives 404. An empty, non-null
			// list is a prompt with no children and gives 200. allowOutdated is passed through to
			// the admin API.
			var result = GetAdminApi().GetPromptChildrenList(User.Identity.Name, promptId, allowOutdated);
			if (result == null) return NotFound();
			return Ok(new Models.List<Admin.Models.PromptSummary>(result));
		}
	}
}
