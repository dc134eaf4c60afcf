/*
 * Maps HTTP requests for outbound-activity qualifications, activities, campaign fields and
 * languages onto calls to the IAdminApi returned by GetAdminApi, always passing the caller's
 * User.Identity.Name as the first argument. Read actions treat a null result as 404 and otherwise
 * return 200, wrapping sequences in the Belnolia.Api.Models.List model. Write actions check
 * ModelState, reject a null body with 500, and call the api with a callback lambda that sets a
 * local exists flag. They map ArgumentException to 400 and UnauthorizedAccessException to 403, and
 * run ApiHelper.RemoveModifiedProperties on the body in a finally block. The PUT actions forward
 * to their POST counterparts, so both verbs share a single code path.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Web.Http;

using Belnolia.Api.Admin.Models;
using Belnolia.Api.Admin;

namespace Belnolia.Api
{
    /// <summary>
    /// Lets developers programmatically manage their account. Simple CRUD Operations
    /// use this endpoint to create, read, update, delete and list the following entities:
    ///
    ///  * Activities
    ///  * Campaigns
    ///  * Fields
    ///  * Languages
    ///  * Outbound files
    ///  * Pauses
    ///  * Qualifications
    ///  * Queues
    ///  * Sheds (timetables)
    ///
    /// </summary>
    public partial class AdminController : ApiController, IApiInterface, IApiUriBuilder
    {
        #region Campaigns
        #region Qualifications
        /// <summary>
        /// Create/Replace a new qualification on an activity
        /// </summary>
        /// <param name="campaignId">Unique identifier of the campaign</param>
        /// <param name="activityId">Unique identifier of the outbound activity where the qualification exists</param>
        /// <param name="qualificationId">Unique identifier of the qualification</param>
        /// <param name="transactionId">Related transaction</param>
        /// <returns>Updated campaign informations</returns>
        [Route("campaigns/{campaignId}/outboundactivities/{activityId}/qualifications/{qualificationId}")]
        [Description("Ensure a qualification is enabled on an activity")]
        [Annotations.SwaggerTag("Admin:Outbound activities")]
        [Annotations.SwaggerResponse(HttpStatusCode.OK, typeof(QualificationSummary), Description = "Qualification enabled on activity")]
        [Annotations.SwaggerResponse(HttpStatusCode.NotFound, Description = "Campaign, activity or qualification not found")]
        [Annotations.SwaggerResponse(HttpStatusCode.BadRequest, typeof(Belnolia.Api.Core.InvalidModelStateModel), Description = "Invalid request")]
        [Annotations.SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [Annotations.SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [Annotations.SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PutOutboundActivityQualificationCreateOrReplace([Description("Unique identifier of the campaign")] string campaignId, [Description("Unique identifier of the outbound activity")] string activityId, [Description("Unique identifier of the qualification")] string qualificationId, [Description("Related transaction")][System.ComponentModel.DefaultValue(null)]string transactionId = null)
        {
            // Forwards all four arguments unchanged to
            // PostOutboundActivityQualificationCreateOrUpdate. PUT and POST on this route
            // therefore return the same results, status codes included, and any change to that
            // method also changes this endpoint.
            return this.PostOutboundActivityQualificationCreateOrUpdate(campaignId, activityId, qualificationId, transactionId);
        }
        /// <summary>
        /// Disable an existing qualification on an activity 
        /// </summary>
        /// <remarks>
        /// The qualification will no longer be visible by the backend (API, APP), but records data are kept
        /// </remarks>
        /// <param name="campaignId">Unique identifier of the campaign</param>
        /// <param name="activityId">Unique identifier of the outbound activity where the qualification exists</param>
        /// <param name="qualificationId">Unique identifier of the qualification</param>
        /// <param name="transactionId">Related transaction</param>
        /// <returns>Updated campaign informations</returns>
        [Route("campaigns/{campaignId}/outboundactivities/{activityId}/qualifications/{qualificationId}")]
        [Description("Disable a qualification on an activity")]
        [Annotations.SwaggerTag("Admin:Outbound activities")]
        [Annotations.SwaggerResponse(HttpStatusCode.NoContent, Description = "Qualification disabled on activity")]
        [Annotations.SwaggerResponse(HttpStatusCode.NotFound, Description = "Campaign, activity or qualification not found")]
        [Annotations.SwaggerResponse(HttpStatusCode.BadRequest, typeof(Belnolia.Api.Core.InvalidModelStateModel), Description = "Invalid request")]
        [Annotations.SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [Annotations.SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [Annotations.SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult DeleteOutboundActivityQualification([Description("Unique identifier of the campaign")] string campaignId, [Description("Unique identifier of the outbound activity")] string activityId, [Description("Unique identifier of the qualification")] string qualificationId, [Description("Related transaction")][System.ComponentModel.DefaultValue(null)]string transactionId = null)
        {
            // A fresh api reference is taken on each request, so no state is kept on the
            // controller between calls.
            IAdminApi api = this.GetAdminApi();

            // The false start value only satisfies definite assignment. Every path that reaches
            // the check below has exists set by the api call, because both catch blocks return.
            bool exists = false;

            try
            {
                // The api reports whether the campaign, activity and qualification combination was
                // found. False leads to the 404 at the end of the method, not to an error.
                exists = api.DisableOutboundActivityQualification(this.User.Identity.Name, transactionId, campaignId, activityId, qualificationId);
            }
            catch(ArgumentException ex)
            {
                // The exception is recorded under the key "OutboundActivity" and the whole
                // ModelState goes back as the 400 body. A client reading errors should therefore
                // look under that key for this action.
                this.ModelState.AddModelError("OutboundActivity", ex);
                return this.BadRequest(this.ModelState);
            }
            catch(UnauthorizedAccessException)
            {
                // Only UnauthorizedAccessException becomes 403, with no body. Any other exception
                // type is not caught here and propagates out of the action.
                return this.StatusCode(HttpStatusCode.Forbidden);
            }

            // A successful disable returns 204 No Content, so the response carries no body even
            // though the doc comment mentions campaign information.
            if(exists)
            {
                return this.StatusCode(HttpStatusCode.NoContent);
            }

            // Reached only when the api returned false, meaning nothing matching the three
            // identifiers was found.
            return this.NotFound();
        }
        #endregion
        #endregion

        #region Activities
        /// <summary>
        /// Get list of activities. 
        /// </summary>
        /// <param name="allowOutdated">Specifies if outdated value are accepted.</param>
        /// <returns>List of activities</returns>
        [Route("activities")]
        [Description("Gets the list of activities")]
        [Annotations.SwaggerTag("Admin:Activities")]
        [Annotations.SwaggerResponse(HttpStatusCode.OK, typeof(Belnolia.Api.Models.List<ActivitySummary>), Description = "Operation completed successfully")]
        [Annotations.SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [Annotations.SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        public IHttpActionResult GetActivitiesList([Description("Specifies if outdated value are accepted.")][System.ComponentModel.DefaultValue(false)]bool allowOutdated = false)
        {
            // This action takes no campaign filter and so has no not-found branch. It either
            // returns 200 or lets an exception from the api propagate.
            IAdminApi api = this.GetAdminApi();
            // allowOutdated is forwarded as given. With the default of false, the caller asks the
            // api not to accept outdated values.
            System.Collections.Generic.IEnumerable<ActivitySummary> activities = api.GetActivitiesList(this.User.Identity.Name, allowOutdated);
            // The sequence is wrapped in the Belnolia.Api.Models.List model before serialization.
            // Collection endpoints in this file return that wrapper rather than a bare array.
            return this.Ok(new Belnolia.Api.Models.List<ActivitySummary>(activities));
        }
        /// <summary>
        /// Get list of activities related to a campaign
        /// </summary>
        /// <param name="campaignId">Unique identifier of the campaign</param>
        /// <param name="allowOutdated">Specifies if outdated value are accepted.</param>
        /// <returns>List of activities</returns>
        [Route("campaigns/{campaignId}/activities")]
        [Description("Gets the list of activities related to a campaign")]
        [Annotations.SwaggerTag("Admin:Activities")]
        [Annotations.SwaggerResponse(HttpStatusCode.OK, typeof(Belnolia.Api.Models.List<ActivitySummary>), Description = "Operation completed successfully")]
        [Annotations.SwaggerResponse(HttpStatusCode.NotFound, Description = "Campaign not found")]
        [Annotations.SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [Annotations.SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        public IHttpActionResult GetCampaignActivitiesList([Description("Unique identifier of the campaign")] string campaignId, [Description("Specifies if outdated value are accepted.")][System.ComponentModel.DefaultValue(false)]bool allowOutdated = false)
        {
            IAdminApi api = this.GetAdminApi();
            // The campaign identifier scopes the listing. The api signals an unknown campaign
            // through a null return rather than an exception.
            System.Collections.Generic.IEnumerable<ActivitySummary> activities = api.GetCampaignActivitiesList(this.User.Identity.Name, campaignId, allowOutdated);

            // Null and empty are treated differently. A known campaign with no activities yields a
            // non-null empty sequence, which returns 200 with an empty list, while only null
            // returns 404.
            if(activities == null)
            {
                return this.NotFound();
            }

            // Same List wrapper as the unfiltered activity listing, so clients parse both
            // endpoints the same way.
            return this.Ok(new Belnolia.Api.Models.List<ActivitySummary>(activities));
        }
        /// <summary>
        /// Get details on an activity
        /// </summary>
        /// <param name="activityId">Unique identifier of the activity</param>
        /// <param name="allowOutdated">Specifies if outdated value are accepted.</param>
        /// <returns>Activity information</returns>
        [Route("activities/{activityId}", Name = "AdminControllerGetActivity")]
        [Description("Gets basic info about an activity")]
        [Annotations.SwaggerTag("Admin:Activities")]
        [Annotations.SwaggerResponse(HttpStatusCode.OK, typeof(ActivitySummary), Description = "Operation completed successfully")]
        [Annotations.SwaggerResponse(HttpStatusCode.NotFound, Description = "Activity not found")]
        [Annotations.SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [Annotations.SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        public IHttpActionResult GetActivity([Description("Unique identifier of the activity")] string activityId, [Description("Specifies if outdated value are accepted.")][System.ComponentModel.DefaultValue(false)]bool allowOutdated = false)
        {
            IAdminApi api = this.GetAdminApi();
            // The route is named AdminControllerGetActivity so other actions can build links to
            // it. The summary comes straight from the api for the given id.
            ActivitySummary activity = api.GetActivitySummary(this.User.Identity.Name, activityId, allowOutdated);

            // Null is the only not-found signal here. Any non-null summary is returned as is with
            // 200.
            if(activity == null)
            {
                return this.NotFound();
            }

            return this.Ok(activity);
        }
        #endregion

        #region Campaigns
        #region Campaigns fields
        /// <summary>
        /// Get campaign's fields
        /// </summary>
        /// <param name="campaignId">Unique identifier of the campaign</param>
        /// <param name="allowOutdated">Specifies if outdated value are accepted.</param>
        /// <returns>Campaign's fields informations</returns>
        [Route("campaigns/{campaignId}/fields")]
        [Description("Gets the list of fields related to a campaign")]
        [Annotations.SwaggerTag("Admin:Campaigns fields")]
        [Annotations.SwaggerResponse(HttpStatusCode.OK, typeof(Belnolia.Api.Models.List<CampaignFieldSummary>), Description = "Operation completed successfully")]
        [Annotations.SwaggerResponse(HttpStatusCode.NotFound, Description = "Campaign not found")]
        [Annotations.SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [Annotations.SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        public IHttpActionResult GetCampaignFieldsList([Description("Unique identifier of the campaign")] string campaignId, [Description("Specifies if outdated value are accepted.")][System.ComponentModel.DefaultValue(false)]bool allowOutdated = false)
        {
            IAdminApi api = this.GetAdminApi();
            // Fields are scoped to the campaign, and a null sequence stands for an unknown
            // campaign.
            System.Collections.Generic.IEnumerable<CampaignFieldSummary> fields = api.GetCampaignFieldsList(this.User.Identity.Name, campaignId, allowOutdated);

            // As with activities, a campaign that exists but has no fields gives 200 with an empty
            // list, not 404.
            if(fields == null)
            {
                return this.NotFound();
            }

            // The sequence is wrapped in List<CampaignFieldSummary> for the response body.
            return this.Ok(new Belnolia.Api.Models.List<CampaignFieldSummary>(fields));
        }
        /// <summary>
        /// Get campaign's field
        /// </summary>
        /// <param name="campaignId">Unique identifier of the campaign</param>
        /// <param name="fieldId">Unique identifier of the campaign's field</param>
        /// <param name="allowOutdated">Specifies if outdated value are accepted.</param>
        /// <returns>Campaign's field informations</returns>
        [Route("campaigns/{campaignId}/fields/{fieldId}", Name = "AdminControllerGetCampaignField")]
        [Description("Gets details about a campaign's field")]
        [Annotations.SwaggerTag("Admin:Campaigns fields")]
        [Annotations.SwaggerResponse(HttpStatusCode.OK, typeof(CampaignField), Description = "Operation completed successfully")]
        [Annotations.SwaggerResponse(HttpStatusCode.NotFound, Description = "Field or campaign not found")]
        [Annotations.SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [Annotations.SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        public IHttpActionResult GetCampaignField([Description("Unique identifier of the campaign")] string campaignId, [Description("Unique identifier of the field")] string fieldId, [Description("Specifies if outdated value are accepted.")][System.ComponentModel.DefaultValue(false)]bool allowOutdated = false)
        {
            IAdminApi api = this.GetAdminApi();
            // Both identifiers go to the api together, so a null result covers either a missing
            // campaign or a field that is not under that campaign; the 404 below does not tell
            // them apart.
            CampaignField field = api.GetCampaignField(this.User.Identity.Name, campaignId, fieldId, allowOutdated);

            // Null from the api is the only case that produces 404.
            if(field == null)
            {
                return this.NotFound();
            }

            // PostCampaignFieldCreate's Location header points at this action through the route
            // name AdminControllerGetCampaignField.
            return this.Ok(field);
        }
        /// <summary>
        /// Update informations about a campaign's field
        /// </summary>
        /// <param name="campaignId">Unique identifier of the campaign</param>
        /// <param name="fieldId">Unique identifier of the campaign's field</param>
        /// <param name="data">Data specifying the properties to update</param>
        /// <param name="transactionId">Related transaction</param>
        /// <returns>Updated campaign's field informations</returns>
        [Route("campaigns/{campaignId}/fields/{fieldId}")]
        [Description("Updates a campaign's field")]
        [Annotations.SwaggerTag("Admin:Campaigns fields")]
        [Annotations.SwaggerResponse(HttpStatusCode.OK, typeof(Pause), Description = "Campaign's field updated successfully")]
        [Annotations.SwaggerResponse(HttpStatusCode.NotFound, Description = "Campaign or campaign's field not found")]
        [Annotations.SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [Annotations.SwaggerResponse(HttpStatusCode.BadRequest, typeof(Belnolia.Api.Core.InvalidModelStateModel), Description = "Invalid request")]
        [Annotations.SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [Annotations.SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PostCampaignFieldUpdate([Description("Unique identifier of the campaign")] string campaignId, [Description("Unique identifier of the campaign's field")] string fieldId, [FromBody][Description("Data specifying the properties to update")] CampaignFieldData data, [Description("Related transaction")][System.ComponentModel.DefaultValue(null)]string transactionId = null)
        {
            // The try/finally ensures the bound body is passed to
            // ApiHelper.RemoveModifiedProperties on every exit path: early returns, the normal
            // returns and exceptions that escape the inner catch blocks.
            try
            {
                // Model-binding and validation errors are checked first, so an invalid body
                // returns 400 before the null test below runs.
                if(!this.ModelState.IsValid)
                {
                    return this.BadRequest(this.ModelState);
                }

                // A missing body, for example an empty request, gives 500 here rather than 400.
                if(data == null)
                {
                    return this.InternalServerError();
                }

                // exists is changed only inside the callback passed to UpdateCampaignField. If the
                // api never invokes the callback, exists stays false and the action returns 404.
                bool exists = false;
                IAdminApi api = this.GetAdminApi();
                // Starts as null and is assigned only if UpdateCampaignField returns normally. On
                // exceptions the catch blocks return before it is read.
                CampaignField updatedObject = null;

                try
                {
                    // The callback receives the update value from the api and records whether it
                    // is non-null. It always returns true, whatever the argument. The method's
                    // return value, not the callback argument, becomes the response body.
                    updatedObject = api.UpdateCampaignField(this.User.Identity.Name, transactionId, campaignId, fieldId, data, (update) =>
                    {
                        // Each call to the callback overwrites exists, so if the api calls it more
                        // than once, the last argument decides between 200 and 404.
                        exists = update != null;
                        return true;
                    });
                }
                catch(ArgumentException ex)
                {
                    // Errors are recorded under the key "Campaign", even though the target is a
                    // field within the campaign.
                    this.ModelState.AddModelError("Campaign", ex);
                    return this.BadRequest(this.ModelState);
                }
                catch(UnauthorizedAccessException)
                {
                    // Rights failures reported as UnauthorizedAccessException become 403 with no
                    // body.
                    return this.StatusCode(HttpStatusCode.Forbidden);
                }

                // Only the existence flag from the callback is checked. updatedObject is returned
                // as the api gave it, even if it is null.
                if(exists)
                {
                    return this.Ok(updatedObject);
                }

                // Reached when the callback saw a null update or was never invoked.
                return this.NotFound();
            }
            finally
            {
                // The null guard is needed because data can be null when the body was missing or
                // failed to bind. The call then runs on the bound object after the response result
                // has already been chosen.
                if(data != null)
                    ApiHelper.RemoveModifiedProperties(data);
            }
        }

        /// <summary>
        /// Creates a new campaign's field for a campaign
        /// </summary>
        /// <param name="campaignId">Unique identifier of the campaign</param>
        /// <param name="data">Data specifying the properties to update</param>
        /// <param name="transactionId">Related transaction</param>
        /// <returns>Created campaign's field informations</returns>
        [Route("campaigns/{campaignId}/fields")]
        [Description("Creates a campaign's field")]
        [Annotations.SwaggerTag("Admin:Campaigns fields")]
        [Annotations.SwaggerResponse(HttpStatusCode.Created, typeof(Pause), Description = "Campaign's field created successfully")]
        [Annotations.SwaggerResponse(HttpStatusCode.NotFound, Description = "Campaign not found")]
        [Annotations.SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [Annotations.SwaggerResponse(HttpStatusCode.BadRequest, typeof(Belnolia.Api.Core.InvalidModelStateModel), Description = "Invalid request")]
        [Annotations.SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [Annotations.SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PostCampaignFieldCreate([Description("Unique identifier of the campaign")] string campaignId, [FromBody][Description("Data specifying the properties of the pause to create")] CampaignFieldCreationData data, [Description("Related transaction")][System.ComponentModel.DefaultValue(null)]string transactionId = null)
        {
            // Same try/finally shape as the update action, so the creation body is passed to
            // ApiHelper.RemoveModifiedProperties however the method exits.
            try
            {
                // Invalid creation data is rejected with 400 before any api call is made.
                if(!this.ModelState.IsValid)
                {
                    return this.BadRequest(this.ModelState);
                }

                // As in the update action, a missing body produces 500.
                if(data == null)
                {
                    return this.InternalServerError();
                }

                // exists here means the parent campaign was seen by the callback. It does not
                // confirm that the field was created.
                bool exists = false;
                IAdminApi api = this.GetAdminApi();
                CampaignField createdObject = null;

                try
                {
                    // CreateCampaignField receives the campaign id and body, plus a callback that
                    // is handed the campaign. The callback always returns true.
                    createdObject = api.CreateCampaignField(this.User.Identity.Name, transactionId, campaignId, data, (campaign) =>
                    {
                        // Because of this guard, a later call with null cannot reset exists. For
                        // example, calls with a campaign and then with null leave exists true,
                        // whereas the update action's callback would end with false.
                        if(campaign != null)
                        {
                            exists = campaign != null;
                        }
                        return true;
                    });
                }
                catch(ArgumentException ex)
                {
                    this.ModelState.AddModelError("Campaign", ex);
                    return this.BadRequest(this.ModelState);
                }
                catch(UnauthorizedAccessException)
                {
                    return this.StatusCode(HttpStatusCode.Forbidden);
                }

                // Reached when the callback never saw a non-null campaign, which this action
                // reports as campaign not found.
                if(!exists)
                {
                    return this.NotFound();
                }

                // Builds 201 Created with a Location header from the named route
                // AdminControllerGetCampaignField. The anonymous object's property names must
                // match the {campaignId} and {fieldId} placeholders, or link generation fails. For
                // example, campaign "c1" and a new field whose Id is "f9" give a Location ending
                // in campaigns/c1/fields/f9.
                return this.CreatedAtRoute("AdminControllerGetCampaignField", new { campaignId = campaignId, fieldId = createdObject.Id }, createdObject);
            }
            finally
            {
                // Runs after CreatedAtRoute has been built, with the same null guard as the update
                // action.
                if(data != null)
                    ApiHelper.RemoveModifiedProperties(data);
            }
        }
        /// <summary>
        /// Creates a new campaign's field for a campaign
        /// </summary>
        /// <param name="campaignId">Unique identifier of the campaign</param>
        /// <param name="data">Data specifying the properties of the pause to create</param>
        /// <param name="transactionId">Related transaction</param>
        /// <returns>Created campaign's field informations</returns>
        [Route("campaigns/{campaignId}/fields")]
        [Description("Creates a campaign's field")]
        [Annotations.SwaggerTag("Admin:Campaigns fields")]
        [Annotations.SwaggerResponse(HttpStatusCode.Created, typeof(Pause), Description = "Campaign's field created successfully")]
        [Annotations.SwaggerResponse(HttpStatusCode.NotFound, Description = "Campaign not found")]
        [Annotations.SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [Annotations.SwaggerResponse(HttpStatusCode.BadRequest, typeof(Belnolia.Api.Core.InvalidModelStateModel), Description = "Invalid request")]
        [Annotations.SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [Annotations.SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PutCampaignFieldCreate([Description("Unique identifier of the campaign")] string campaignId, [FromBody][Description("Data specifying the properties of the pause to create")] CampaignFieldCreationData data, [Description("Related transaction")][System.ComponentModel.DefaultValue(null)]string transactionId = null)
        {
            // PUT on the collection route just forwards to the POST action, so status codes, the
            // Location header and body cleanup are identical for both verbs.
            return this.PostCampaignFieldCreate(campaignId, data, transactionId);
        }
        /// <summary>
        /// Deletes a campaign's field
        /// </summary>
        /// <param name="campaignId">Unique identifier of the campaign</param>
        /// <param name="fieldId">Unique identifier of the campaign's field</param>
        /// <param name="cascade">Specifies if related items are affected.</param>
        /// <param name="transactionId">Related transaction</param>
        [Route("campaigns/{campaignId}/fields/{fieldId}")]
        [Description("Deletes a campaign's field")]
        [Annotations.SwaggerTag("Admin:Campaigns fields")]
        [Annotations.SwaggerResponse(HttpStatusCode.NoContent, Description = "Campaign's field deleted successfully")]
        [Annotations.SwaggerResponse(HttpStatusCode.NotFound, Description = "Campaign or campaign's field not found")]
        [Annotations.SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [Annotations.SwaggerResponse(HttpStatusCode.BadRequest, typeof(Belnolia.Api.Core.InvalidModelStateModel), Description = "Invalid request")]
        [Annotations.SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [Annotations.SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult DeleteCampaignFielde([Description("Unique identifier of the campaign")] string campaignId, [Description("Unique identifier of the campaign's field")] string fieldId, [Description("Specifies if related items are affected.")][System.ComponentModel.DefaultValue(false)]bool cascade = false, [Description("Related transaction")][System.ComponentModel.DefaultValue(null)]string transactionId = null)
        {
            // Deletion follows the same pattern as the qualification disable: the api returns a
            // bool that selects between 204 and 404.
            IAdminApi api = this.GetAdminApi();

            // Initial value only satisfies definite assignment, because both catch blocks return
            // before exists is read.
            bool exists = false;

            try
            {
                // Here the api's return value, not the callback, decides existence. The callback
                // ignores its argument and always returns true.
                exists = api.DeleteCampaignField(this.User.Identity.Name, transactionId, campaignId, fieldId, x =>
                {
                    return true;
                });
            }
            catch(ArgumentException ex)
            {
                // Argument errors are recorded under "Campaign" and returned as 400 with the full
                // ModelState.
                this.ModelState.AddModelError("Campaign", ex);
                return this.BadRequest(this.ModelState);
            }
            catch(UnauthorizedAccessException)
            {
                return this.StatusCode(HttpStatusCode.Forbidden);
            }

            if(exists)
            {
                // A successful delete returns 204 with no body.
                return this.StatusCode(HttpStatusCode.NoContent);
            }

            // A false result from the api means the campaign or field was not found, and the 404
            // does not say which.
            return this.NotFound();
        }
        #endregion
        #endregion

        #region Languages
        /// <summary>
        /// Gets the list of languages
        /// </summary>
        /// <param name="fromMarker">Starting item (allowing pagination)</param>
        /// <param name="allowOutdated">Specifies if outdated value are accepted.</param>
        /// <returns>Existing languages</returns>
        [Route("languages")]
        [Description("Gets a list of languages")]
        [Annotations.SwaggerTag("Admin:Languages")]
        [Annotations.SwaggerResponse(HttpStatusCode.OK, typeof(Belnolia.Api.Models.List<Belnolia.Api.Admin.Models.LanguageSummary>), Description = "Operation completed successfully")]
        [Annotations.SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [Annotations.SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        public IHttpActionResult GetLanguagesList([Description("Starting item (allowing pagination)")][System.ComponentModel.DefaultValue(null)]string fromMarker = null, [Description("Specifies if outdated value are accepted.")][System.ComponentModel.DefaultValue(false)]bool allowOutdated = false)
        {
            // Languages are not scoped to a campaign. Only the user name and allowOutdated reach
            // the api.
            IAdminApi api = this.GetAdminApi();
            System.Collections.Generic.IEnumerable<LanguageSummary> usersDetails = api.GetLanguagesList(this.User.Identity.Name, allowOutdated);
            // Null from the api gives 404, while an empty sequence still gives 200 with an empty
            // list.
            if(usersDetails == null)
            {
                return this.NotFound();
            }

            // The sequence is wrapped in List<LanguageSummary>, the same model as the other
            // listings.
            return this.Ok(new Belnolia.Api.Models.List<LanguageSummary>(usersDetails));
        }

        /// <summary>
        /// Gets the information about a language
        /// </summary>
        /// <param name="languageId">Unique identifier of the language</param>
        /// <param name="allowOutdated">Specifies if outdated value are accepted.</param>
        /// <returns>Informations about the language</returns>
        [Route("languages/{languageId}", Name = "AdminControllerGetLanguage")]
        [Description("Gets detailed information about a language")]
        [Annotations.SwaggerTag("Admin:Languages")]
        [Annotations.SwaggerResponse(HttpStatusCode.OK, typeof(Language), Description = "Operation completed successfully")]
        [Annotations.SwaggerResponse(HttpStatusCode.NotFound, Description = "Language not found")]
        [Annotations.SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [Annotations.SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        public IHttpActionResult GetLanguage([Description("Unique identifier of the language")] string languageId, [Description("Specifies if outdated value are accepted.")][System.ComponentModel.DefaultValue(false)]bool allowOutdated = false)
        {
            IAdminApi api = this.GetAdminApi();
            // The route name AdminControllerGetLanguage lets other actions generate links to this
            // endpoint.
            Language usersDetails = api.GetLanguage(this.User.Identity.Name, languageId, allowOutdated);
            // Null is the only not-found signal, and any non-null Language is returned with 200.
            if(usersDetails == null)
            {
                return this.NotFound();
            }

            return this.Ok(usersDetails);
        }
        /// <summary>
        /// Update a language
        /// </summary>
        /// <returns>Updated language informations</returns>
        /// <param name="languageId">Unique identifier of the language</param>
        /// <param name="data">Value to set</param>
        /// <param name="transactionId">Related transaction</param>
        [Route("languages/{languageId}")]
        [Description("Updates a language")]
        [Annotations.SwaggerTag("Admin:Languages")]
        [Annotations.SwaggerResponse(HttpStatusCode.OK, typeof(Language), Description = "Language updated successfully")]
        [Annotations.SwaggerResponse(HttpStatusCode.NotFound, Description = "Language not found")]
        [Annotations.SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [Annotations.SwaggerResponse(HttpStatusCode.BadRequest, typeof(Belnolia.Api.Core.InvalidModelStateModel), Description = "Invalid request")]
        [Annotations.SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [Annotations.SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PostLanguageUpdate([Description("Unique identifier of the language")] string languageId, [FromBody][Description("Data specifying the properties to update")] LanguageData data, [Description("Related transaction")][System.ComponentModel.DefaultValue(null)]string transactionId = null)
        {
            // Mirrors PostCampaignFieldUpdate: validation, null-body check, api call with an
            // existence callback, and cleanup in finally.
            try
            {
                // Validation failures return 400 before the api is reached.
                if(!this.ModelState.IsValid)
                {
                    return this.BadRequest(this.ModelState);
                }

                // A missing body returns 500, as in the other write actions.
                if(data == null)
                {
                    return this.InternalServerError();
                }

                // Set only by the callback below. It stays false, and the action returns 404, if
                // UpdateLanguage never invokes it.
                bool exists = false;
                IAdminApi api = this.GetAdminApi();
                Language updatedObject = null;

                try
                {
                    // The callback records whether the api passed a non-null value and always
                    // returns true. The method's return value is what gets sent back on success.
                    updatedObject = api.UpdateLanguage(this.User.Identity.Name, transactionId, languageId, data, (update) =>
                    {
                        exists = update != null;
                        return true;
                    });
                }
                catch(ArgumentException ex)
                {
                    // Argument errors are recorded under the key "Language" for this action.
                    this.ModelState.AddModelError("Language", ex);
                    return this.BadRequest(this.ModelState);
                }
                catch(UnauthorizedAccessException)
                {
                    // A rights failure returns 403 with no body. Other exception types propagate
                    // through the finally block, which still runs.
                    return this.StatusCode(HttpStatusCode.Forbidden);
                }

                // Only the callback flag decides success. updatedObject is sent as the api
                // returned it.
                if(exists)
                {
                    return this.Ok(updatedObject);
                }

                // Reached when the callback saw null or was never called, reported as language not
                // found.
                return this.NotFound();
            }
            finally
            {
                // Guarded for the null-body case. It runs after the result is chosen, on every
                // exit path from the try block.
                if(data != null)
                    ApiHelper.RemoveModifiedProperties(data);
            }
        }
        #endregion
    }
}
