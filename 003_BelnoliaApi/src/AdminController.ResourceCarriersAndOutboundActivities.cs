/*
 * Exposes admin HTTP endpoints for resource–carrier links, for outbound activities inside
 * campaigns, and for the qualifications enabled on those activities. Each action gets the admin
 * API from GetAdminApi, passes the caller's User.Identity.Name plus the route and query values,
 * and turns the outcome into an HTTP status. The mapping is shared: a null result gives 404, an
 * ArgumentException gives 400 with a model-state entry, and an UnauthorizedAccessException gives
 * 403. Write actions pass an optional transactionId straight through. Several PUT actions simply
 * call their POST counterpart, and actions that take a body clean it up in a finally block.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Web.Http;
using Belnolia.Api.Admin;
using Belnolia.Api.Admin.Models;
using Belnolia.Api.Annotations;
using Belnolia.Api.Core;
using Belnolia.Api.Models;

namespace Belnolia.Api
{
	public partial class AdminController
	{
		/// <summary>
		/// Lists the carriers linked to one resource; allowOutdated is passed to the admin API
		/// unchanged and defaults to false when the query omits it.
		/// </summary>
		[SwaggerTag("Admin:Resources")]
		[SwaggerResponse(HttpStatusCode.OK, typeof(List<ResourceCarrierSummary>), Description="Operation completed successfully")]
		[SwaggerResponse(HttpStatusCode.NotFound, typeof(void), Description = "Resource not found")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description="An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, typeof(void), Description="Authentication required")]
		[Description("Gets the list of carriers related to a resource")]
		[Route("resources/{resourceId}/carriers")]
		public IHttpActionResult GetResourceCarriersList([Description("Unique identifier of the resource")] string resourceId,
			[Description("Specifies if outdated value are accepted.")] [DefaultValue(false)] bool allowOutdated = false)
		{
			//
			// Getting the list of carriers related to a resource
			//
			var carriers = GetAdminApi().GetResourceCarriersList(User.Identity.Name, resourceId, allowOutdated);
			
			// A null sequence is the only case that becomes 404; an empty sequence still gives 200
			// with an empty JSON array.
			if (carriers == null)
			{
				return NotFound();
			}
			
			// Copies the returned sequence into a new list, so it is enumerated here before the
			// response is serialized.
			return Ok(new List<ResourceCarrierSummary>(carriers));
		}

		/// <summary>
		/// The route name "AdminControllerGetResourceCarrier" is what PostResourceCarrierCreate
		/// passes to CreatedAtRoute, so renaming it here breaks the Location header on creation.
		/// </summary>
		[SwaggerTag("Admin:Resources")]
		[SwaggerResponse(HttpStatusCode.OK, typeof(ResourceCarrier), Description = "Operation completed successfully")]
		[SwaggerResponse(HttpStatusCode.NotFound, typeof(void), Description = "Carrier or resource not found")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, typeof(void), Description = "Authentication required")]
		[Description("Gets details on a carrier resource link")]
		[Route("resources/{resourceId}/carriers/{carrierId}", Name = "AdminControllerGetResourceCarrier")]
		public IHttpActionResult GetResourceCarrier([Description("Unique identifier of the resource")] string resourceId,
			[Description("Unique identifier of the carrier")] string carrierId,
			[Description("Specifies if outdated value are accepted.")] [DefaultValue(false)] bool allowOutdated = false)
		{
			//
			// Getting the details on a carrier resource link
			//
			var resourceCarrier = GetAdminApi().GetResourceCarrier(User.Identity.Name, resourceId, carrierId, allowOutdated);
			
			if (resourceCarrier == null)
			{
				return NotFound();
			}
			
			return Ok(resourceCarrier);
		}

		/// <summary>
		/// Creates the link between resourceId and carrierId; both come from the route and there is
		/// no body, so the caller needs no payload.
		/// </summary>
		[SwaggerTag("Admin:Resources")]
		[SwaggerResponse(HttpStatusCode.OK, typeof(ResourceCarrier), Description = "Link between resource and carrier updated successfully")]
		[SwaggerResponse(HttpStatusCode.Created, typeof(ResourceCarrier), Description = "Link between resource and carrier created successfully")]
		[SwaggerResponse(HttpStatusCode.NotFound, typeof(void), Description = "Carrier or resource not found")]
		[SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description="Invalid request")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description="An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, typeof(void), Description="Authentication required")]
		[SwaggerResponse(HttpStatusCode.Forbidden, typeof(void), Description="The server refuses to fulfill the request (rights)")]
		[Description("Create a carrier resource link")]
		[Route("resources/{resourceId}/carriers/{carrierId}")]
		public IHttpActionResult PostResourceCarrierCreate([Description("Unique identifier of the resource")] string resourceId,
			[Description("Unique identifier of the carrier")] string carrierId,
			[Description("Related transaction")] [DefaultValue(null)] string transactionId = null)
		{
			var api = GetAdminApi();
			
			// With no body parameter, ModelState here only reflects binding of the route and query
			// values, such as a transactionId that fails to bind.
			if (!ModelState.IsValid)
			{
				return BadRequest(ModelState);
			}
			
			ResourceCarrier item = null;
			try
			{
				// Argument order is user, transaction, resource, carrier, which differs from the
				// route order (resource, carrier, then transaction); keep it in sync if the admin
				// API signature changes.
				item = api.CreateResourceCarrier(User.Identity.Name, transactionId, resourceId, carrierId);
			}
			catch (ArgumentException ex)
			{
				// The exception is recorded under the "Resource" key, so a client sees the 400
				// error grouped under that name in the model-state body.
				ModelState.AddModelError("Resource", ex);
				return BadRequest(ModelState);
			}
			catch (UnauthorizedAccessException)
			{
				return StatusCode(HttpStatusCode.Forbidden);
			}
			
			// A null result after a successful call is reported as 404, meaning the admin API
			// found nothing to link.
			if (item == null)
			{
				return NotFound();
			}
			
			// The Location header is built from the same route ids the client sent, not from
			// fields of the returned item, and the response is always 201 on success.
			return CreatedAtRoute("AdminControllerGetResourceCarrier", new {resourceId = resourceId, carrierId = carrierId}, item);
		}

		/// <summary>
		/// Shares the route and all behavior with the POST action, so any change there also changes
		/// PUT; the 200 listed in the attributes is never produced by that code path.
		/// </summary>
		[SwaggerTag("Admin:Resources")]
		[SwaggerResponse(HttpStatusCode.OK, typeof(ResourceCarrier), Description = "Link between resource and carrier replaced successfully")]
		[SwaggerResponse(HttpStatusCode.Created, typeof(ResourceCarrier), Description = "Link between resource and carrier created successfully")]
		[SwaggerResponse(HttpStatusCode.NotFound, typeof(void), Description = "Carrier or resource not found")]
		[SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description="Invalid request")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description="An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, typeof(void), Description="Authentication required")]
		[SwaggerResponse(HttpStatusCode.Forbidden, typeof(void), Description="The server refuses to fulfill the request (rights)")]
		[Description("Create a carrier resource link")]
		[Route("resources/{resourceId}/carriers/{carrierId}")]
		public IHttpActionResult PutResourceCarrierCreate([Description("Unique identifier of the resource")] string resourceId,
			[Description("Unique identifier of the carrier")] string carrierId,
			[Description("Related transaction")] [DefaultValue(null)] string transactionId = null)
		{
			// Arguments are forwarded in the same order, so model-state checks and error mapping
			// happen once inside the POST action.
			return PostResourceCarrierCreate(resourceId, carrierId, transactionId);
		}

		/// <summary>
		/// Removes a resource–carrier link; success gives 204 with no body, and the status depends
		/// only on the boolean the admin API returns.
		/// </summary>
		[SwaggerTag("Admin:Resources")]
		[SwaggerResponse(HttpStatusCode.NoContent, typeof(void), Description = "Link between resource and carrier removed successfully")]
		[SwaggerResponse(HttpStatusCode.NotFound, typeof(void), Description = "Carrier or resource not found")]
		[SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description="Invalid request")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description="An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, typeof(void), Description="Authentication required")]
		[SwaggerResponse(HttpStatusCode.Forbidden, typeof(void), Description="The server refuses to fulfill the request (rights)")]
		[Description("Remove a link between a resource and a carrier")]
		[Route("resources/{resourceId}/carriers/{carrierId}")]
		public IHttpActionResult DeleteResourceCarrier([Description("Unique identifier of the resource")] string resourceId,
			[Description("Unique identifier of the carrier")] string carrierId,
			[Description("Related transaction")] [DefaultValue(null)] string transactionId = null)
		{
			var api = GetAdminApi();
			
			// The exists flag is set by the callback below but is not read when the status is
			// chosen.
			var exists = false;
			var deleted = false;
			try
			{
				// The lambda records whether its argument was non-null and always returns true;
				// whatever the admin API does with that answer happens inside the call.
				deleted = api.DeleteResourceCarrier(User.Identity.Name, transactionId, resourceId, carrierId, resourceCarrier => {
					exists = resourceCarrier != null;
					return true;
				});
			}
			catch (ArgumentException ex)
			{
				ModelState.AddModelError("Resource", ex);
				return BadRequest(ModelState);
			}
			catch (UnauthorizedAccessException)
			{
				return StatusCode(HttpStatusCode.Forbidden);
			}
			
			// True from the admin API gives 204; false gives 404. For example, deleting a carrier
			// that was never linked to the resource gets 404, as long as no exception is thrown.
			if (deleted)
			{
				return StatusCode(HttpStatusCode.NoContent);
			}
			else
			{
				return NotFound();
			}
		}

		/// <summary>
		/// Fetches one activity of a campaign; the route name is the target of CreatedAtRoute in
		/// both create actions below, so they build their Location headers from it.
		/// </summary>
		[SwaggerTag("Admin:Outbound activities")]
		[SwaggerResponse(HttpStatusCode.OK, typeof(OutboundActivity), Description = "Operation completed successfully")]
		[SwaggerResponse(HttpStatusCode.NotFound, typeof(void), Description = "Campaign or outbound activity not found")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description="An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, typeof(void), Description="Authentication required")]
		[Description("Gets detailed information about an outbound activity")]
		[Route("campaigns/{campaignId}/outboundactivities/{activityId}", Name="AdminControllerGetOutboundActivity")]
		public IHttpActionResult GetOutboundActivity([Description("Unique identifier of the campaign")] string campaignId, 
			[Description("Unique identifier of the outbound activity")] string activityId,
			[Description("Specifies if outdated value are accepted.")] [DefaultValue(false)] bool allowOutdated = false)
		{
			//
			// Getting the detailed information about a outbound activity
			//
			var activity = GetAdminApi().GetOutboundActivity(User.Identity.Name, campaignId, activityId, allowOutdated);
			
			// Null from the admin API covers both a missing campaign and a missing activity; the
			// response does not tell them apart.
			if (activity == null)
			{
				return NotFound();
			}
			
			return Ok(activity);
		}

		/// <summary>
		/// Updates an existing activity from a body of properties; it never creates, so a missing
		/// activity gives 404.
		/// </summary>
		[SwaggerTag("Admin:Outbound activities")]
		[SwaggerResponse(HttpStatusCode.OK, typeof(Team), Description = "Outbound activity updated successfully")]
		[SwaggerResponse(HttpStatusCode.NotFound, typeof(void), Description = "Campaign or outbound activity not found")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description="An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description="Invalid request")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, typeof(void), Description="Authentication required")]
		[SwaggerResponse(HttpStatusCode.Forbidden, typeof(void), Description="The server refuses to fulfill the request (rights)")]
		[Description("Updates an outbound activity")]
		[Route("campaigns/{campaignId}/outboundactivities/{activityId}")]
		public IHttpActionResult PostOutboundActivityUpdate([Description("Unique identifier of the campaign")] string campaignId,
			[Description("Unique identifier of the outbound activity")] string activityId,
			[FromBody] [Description ("Data specifying the properties to update")] OutboundActivityData data,
			[Description("Related transaction")] [DefaultValue(null)] string transactionId = null)
		{
			// The outer try/finally makes the body cleanup run on every exit, including the early
			// 400 and 500 returns and exceptions that escape to the framework.
			try
			{
				if (!ModelState.IsValid)
				{
					return BadRequest(ModelState);
				}

				// A missing body gives a bare 500, not 400, because this check comes after
				// model-state validation.
				if (data == null)
				{
					return InternalServerError();
				}

				var exists = false;
				var api = GetAdminApi();
				OutboundActivity item = null;
				try
				{
					// The lambda sets exists when the admin API passes it a non-null activity; if
					// the API never calls it, exists stays false.
					item = api.UpdateOutboundActivity(User.Identity.Name, transactionId, campaignId, activityId, data, a => {
						exists = a != null;
						return true;
					});
				}
				catch (ArgumentException ex)
				{
					ModelState.AddModelError("OutboundActivity", ex);
					return BadRequest(ModelState);
				}
				catch (UnauthorizedAccessException)
				{
					return StatusCode(HttpStatusCode.Forbidden);
				}

				// The status comes from the flag, not from item: exists true gives 200 with item,
				// even if item is null, and false gives 404 even when an item came back.
				if (exists)
				{
					return Ok(item);
				}
				else
				{
					return NotFound();
				}
			}
			finally
			{
				if (data != null)
				{
					// Runs after the response value is already decided, so it cannot change the
					// status that was chosen above.
					ApiHelper.RemoveModifiedProperties(data);
				}
			}
		}

		/// <summary>
		/// Creates an activity whose id is assigned by the admin API; the route has no activityId.
		/// </summary>
		[SwaggerTag("Admin:Outbound activities")]
		[SwaggerResponse(HttpStatusCode.Created, typeof(Team), Description = "Outbound activity created successfully")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description="An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description="Invalid request")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, typeof(void), Description="Authentication required")]
		[SwaggerResponse(HttpStatusCode.Forbidden, typeof(void), Description="The server refuses to fulfill the request (rights)")]
		[Description("Creates an outbound activity")]
		[Route("campaigns/{campaignId}/outboundactivities")]
		public IHttpActionResult PostOutboundActivityCreate([Description("Unique identifier of the campaign")] string campaignId,
			[FromBody] [Description ("Data specifying the properties of the outbound activity to create")] OutboundActivityCreationData data,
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
					// Same handling as in the update action: an absent body returns 500 before the
					// admin API is reached.
					return InternalServerError();
				}

				var api = GetAdminApi();
				OutboundActivity item = null;
				try
				{
					item = api.CreateOutboundActivity(User.Identity.Name, transactionId, campaignId, data);
				}
				catch (ArgumentException ex)
				{
					// Validation failures are grouped under "OutboundActivity", so every
					// outbound-activity action reports its 400 errors under the same key.
					ModelState.AddModelError("OutboundActivity", ex);
					return BadRequest(ModelState);
				}
				catch (UnauthorizedAccessException)
				{
					return StatusCode(HttpStatusCode.Forbidden);
				}
				
				if (item == null)
				{
					// Null after creation is read as a missing campaign and reported as 404.
					return NotFound();
				}
				
				// Unlike the resource–carrier creation, the Location uses item.Id from the created
				// activity, since the client supplied no activity id.
				return CreatedAtRoute("AdminControllerGetOutboundActivity", new {campaignId = campaignId, activityId = item.Id}, item);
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
		/// Creates the activity at the given activityId or replaces it; the existence flag decides
		/// between 200 and 201.
		/// </summary>
		[SwaggerTag("Admin:Outbound activities")]
		[SwaggerResponse(HttpStatusCode.OK, typeof(Team), Description = "Outbound activity replaced successfully")]
		[SwaggerResponse(HttpStatusCode.Created, typeof(Team), Description = "Outbound activity created successfully")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description="An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description="Invalid request")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, typeof(void), Description="Authentication required")]
		[SwaggerResponse(HttpStatusCode.Forbidden, typeof(void), Description="The server refuses to fulfill the request (rights)")]
		[Description("Create or replaces an outbound activity")]
		[Route("campaigns/{campaignId}/outboundactivities/{activityId}")]
		public IHttpActionResult PutOutboundActivityCreateOrReplace([Description("Unique identifier of the campaign")] string campaignId,
			[Description("Unique identifier of the outbound activity")] string activityId,
			[FromBody] [Description ("Data specifying the properties of the outbound activity to create or replace")] OutboundActivityCreationData data,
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
				
				var exists = false;
				var api = GetAdminApi();
				OutboundActivity item = null;
				try
				{
					// The lambda captures whether an activity already existed at
					// campaignId/activityId by testing its argument for null; it always returns
					// true.
					item = api.CreateOrReplaceOutboundActivity(User.Identity.Name, transactionId, campaignId, activityId, data, a => {
						exists = a != null;
						return true;
					});
				}
				catch (ArgumentException ex)
				{
					ModelState.AddModelError("OutboundActivity", ex);
					return BadRequest(ModelState);
				}
				catch (UnauthorizedAccessException)
				{
					return StatusCode(HttpStatusCode.Forbidden);
				}
				
				// The null check comes before the flag check, so a null item gives 404 whether or
				// not exists was set.
				if (item == null)
				{
					return NotFound();
				}
				
				// With a non-null item, a pre-existing activity (non-null callback argument) gives
				// 200; otherwise 201 with a Location built from item.Id, which may differ from the
				// activityId in the route.
				if (exists)
				{
					return Ok(item);
				}
				else
				{
					return CreatedAtRoute("AdminControllerGetOutboundActivity", new {campaignId = campaignId, activityId = item.Id}, item);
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
		/// PUT on the collection route behaves the same as the POST creation, including the 500 for
		/// a missing body and the cleanup in its finally block.
		/// </summary>
		[SwaggerTag("Admin:Outbound activities")]
		[SwaggerResponse(HttpStatusCode.Created, typeof(Team), Description = "Outbound activity created successfully")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description="An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description="Invalid request")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, typeof(void), Description="Authentication required")]
		[SwaggerResponse(HttpStatusCode.Forbidden, typeof(void), Description="The server refuses to fulfill the request (rights)")]
		[Description("Creates an outbound activity")]
		[Route("campaigns/{campaignId}/outboundactivities")]
		public IHttpActionResult PutOutboundActivityCreate([Description("Unique identifier of the campaign")] string campaignId,
			[FromBody] [Description ("Data specifying the properties of the outbound activity to create")] OutboundActivityCreationData data,
			[Description("Related transaction")] [DefaultValue(null)] string transactionId = null)
		{
			// The body object is handed to the POST action unchanged, so the cleanup there runs
			// once for this request.
			return PostOutboundActivityCreate(campaignId, data, transactionId);
		}

		/// <summary>
		/// Deletes an activity; cascade defaults to false and is passed as the last argument, after
		/// the callback.
		/// </summary>
		[SwaggerTag("Admin:Outbound activities")]
		[SwaggerResponse(HttpStatusCode.NoContent, typeof(void), Description = "Outbound activity deleted successfully")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description="An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description="Invalid request")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, typeof(void), Description="Authentication required")]
		[SwaggerResponse(HttpStatusCode.Forbidden, typeof(void), Description="The server refuses to fulfill the request (rights)")]
		[SwaggerResponse(HttpStatusCode.NotFound, typeof(void), Description="Campaign or outbound activity not found")]
		[Description("Deletes an outbound activity")]
		[Route("campaigns/{campaignId}/outboundactivities/{activityId}")]
		public IHttpActionResult DeleteOutboundActivity([Description("Unique identifier of the campaign")] string campaignId,
			[Description("Unique identifier of the outbound activity")] string activityId,
			[Description("Specifies if related items are affected.")] [DefaultValue(false)] bool cascade = false,
			[Description("Related transaction")] [DefaultValue(null)] string transactionId = null)
		{
			var api = GetAdminApi();
			var deleted = false;
			try
			{
				// The lambda ignores its argument and always returns true, so this endpoint adds
				// no condition of its own before deletion.
				deleted = api.DeleteOutboundActivity(User.Identity.Name, transactionId, campaignId, activityId, q => {
					return true;
				}, cascade);
			}
			catch (ArgumentException ex)
			{
				ModelState.AddModelError("OutboundActivity", ex);
				return BadRequest(ModelState);
			}
			catch (UnauthorizedAccessException)
			{
				return StatusCode(HttpStatusCode.Forbidden);
			}
			
			// Only the boolean decides the status: true gives 204, false gives 404, and exceptions
			// are mapped as in the other write actions.
			if (deleted)
			{
				return StatusCode(HttpStatusCode.NoContent);
			}
			else
			{
				return NotFound();
			}
		}

		/// <summary>
		/// Lists the qualifications of one activity; campaignId and activityId both come from the
		/// route, and allowOutdated defaults to false.
		/// </summary>
		[SwaggerTag("Admin:Outbound activities")]
		[SwaggerResponse(HttpStatusCode.OK, typeof(List<QualificationSummary>), Description = "Operation completed successfully")]
		[SwaggerResponse(HttpStatusCode.NotFound, typeof(void), Description = "activity not found")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description="An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, typeof(void), Description="Authentication required")]
		[Description("Gets the list of qualification related to an activity")]
		[Route("campaigns/{campaignId}/outboundactivities/{activityId}/qualifications")]
		public IHttpActionResult GetOutboundActivityQualificationsList([Description("Unique identifier of the campaign")] string campaignId, [Description("Unique identifier of the outbound activity")] string activityId,
			[Description("Specifies if outdated value are accepted.")] [DefaultValue(false)] bool allowOutdated = false)
		{
			//
			// Getting the list of qualifications related to an activity
			//
			var qualifications = GetAdminApi().GetOutboundActivityQualificationsList(User.Identity.Name, campaignId, activityId, allowOutdated);
			
			// Null gives 404, while an activity with no qualifications still gives 200 with an
			// empty array.
			if (qualifications == null)
			{
				return NotFound();
			}
			
			// The sequence is copied into a new list so it is fully enumerated before
			// serialization, as in the carrier list.
			return Ok(new List<QualificationSummary>(qualifications));
		}

		/// <summary>
		/// Enables a qualification on an activity using only route values; calling it again for the
		/// same qualification goes through the same path and again returns 200 if the API gives
		/// back a summary.
		/// </summary>
		[SwaggerTag("Admin:Outbound activities")]
		[SwaggerResponse(HttpStatusCode.OK, typeof(QualificationSummary), Description = "Qualification enabled on activity")]
		[SwaggerResponse(HttpStatusCode.NotFound, typeof(void), Description = "Campaign, activity or qualification not found")]
		[SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description="Invalid request")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description="An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, typeof(void), Description="Authentication required")]
		[SwaggerResponse(HttpStatusCode.Forbidden, typeof(void), Description="The server refuses to fulfill the request (rights)")]
		[Description("Ensure a qualification is enabled on an activity")]
		[Route("campaigns/{campaignId}/outboundactivities/{activityId}/qualifications/{qualificationId}")]
		public IHttpActionResult PostOutboundActivityQualificationCreateOrUpdate([Description("Unique identifier of the campaign")] string campaignId,
			[Description("Unique identifier of the outbound activity")] string activityId,
			[Description("Unique identifier of the qualification")] string qualificationId,
			[Description("Related transaction")] [DefaultValue(null)] string transactionId = null)
		{
			var api = GetAdminApi();
			
			// ModelState only covers the bound route and query values here, since this action has
			// no body.
			if (!ModelState.IsValid)
			{
				return BadRequest(ModelState);
			}
			
			QualificationSummary qualification = null;
			try
			{
				// Argument order is user, transaction, campaign, activity, qualification; the
				// admin API's return value is used directly as the response body.
				qualification = api.EnableOutboundActivityQualification(User.Identity.Name, transactionId, campaignId, activityId, qualificationId);
			}
			catch (ArgumentException ex)
			{
				ModelState.AddModelError("OutboundActivity", ex);
				return BadRequest(ModelState);
			}
			catch (UnauthorizedAccessException)
			{
				return StatusCode(HttpStatusCode.Forbidden);
			}
			
			// Null covers a missing campaign, activity or qualification alike; the 404 does not
			// say which one.
			if (qualification == null)
			{
				return NotFound();
			}
			
			// Success always gives 200 with the summary; this action never returns 201, even when
			// the qualification was not enabled before.
			return Ok(qualification);
		}
	}
}
