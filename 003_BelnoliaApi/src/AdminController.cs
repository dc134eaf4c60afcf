/*
 * Exposes HTTP endpoints for administering address books, their entries and plannings, and every
 * action identifies the caller by User.Identity.Name and hands the work to the object returned by
 * GetAdminApi(). Read actions turn a null result into 404 and otherwise return 200 with the data.
 * Update and create actions check model state first. They then call the admin API with a callback
 * that receives the stored item, or null, and always returns true; the controller uses that
 * callback to learn whether the item existed and to choose between 200, 201 and 404. An
 * ArgumentException from the API becomes a 400 built from model state under the "AddressBook" key,
 * and an UnauthorizedAccessException becomes 403. The address-book write actions call
 * ApiHelper.RemoveModifiedProperties on the request body in a finally block, so it runs on every
 * exit path.
 */
using Belnolia.Api.Admin.Models;
using System;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.ComponentModel;
using Belnolia.Api.Models;
using Belnolia.Api.Annotations;
using Belnolia.Api.Admin;

namespace Belnolia.Api
{
    public partial class AdminController : ApiController, IApiInterface, IApiUriBuilder
    {
        #region AddressBooks

        /// <summary>
        /// Gets a list of addressbooks
        /// </summary>
        /// <param name="fromMarker">Starting item (allowing pagination)</param>
        [Route("addressbooks")]
        [Description("Gets a list of addressbooks")]
        [SwaggerTag("Admin:AddressBooks")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(List<AddressBookSummary>), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        public IHttpActionResult GetAddressBooksList(
            [Description("Starting item (allowing pagination)")]
            [DefaultValue(null)]
            string fromMarker = null,
            [DefaultValue(false)]
            bool allowOutdated = false)
        {
            // The list is requested for the authenticated user name, and allowOutdated is passed
            // through unchanged to the admin API.
            var list = this.GetAdminApi().GetAddressBooksList(User.Identity.Name, allowOutdated);
            // Only a null list counts as not found; an empty sequence still gives 200 with an
            // empty JSON array.
            if (list == null)
                return NotFound();

            // Copying into a List<AddressBookSummary> enumerates whatever sequence the API
            // returned once, here, so the response body matches the type declared in the
            // SwaggerResponse attribute.
            return Ok(new List<AddressBookSummary>(list));
        }

        /// <summary>
        /// Gets detailed information about a addressbook
        /// </summary>
        /// <param name="addressbookId">Unique identifier of the addressbook</param>
        [Route("addressbooks/{addressbookId}", Name = "AdminControllerGetAddressBook")]
        [Description("Gets detailed information about a addressbook")]
        [SwaggerTag("Admin:AddressBooks")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(AddressBook), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "AddressBook not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        public IHttpActionResult GetAddressBook(
            [Description("Unique identifier of the addressbook")]
            string addressbookId,
            [DefaultValue(false)]
            bool allowOutdated = false)
        {
            // The address book is looked up by its route id for the caller; the API signals an
            // unknown id by returning null.
            var result = this.GetAdminApi().GetAddressBook(User.Identity.Name, addressbookId, allowOutdated);
            if (result == null)
                return NotFound();

            // The address book comes back as the API returned it, with no copying or reshaping.
            return Ok(result);
        }

        /// <summary>
        /// Updates a addressbook
        /// </summary>
        /// <param name="addressbookId">Unique identifier of the addressbook</param>
        /// <param name="data">JSON object with changes to apply</param>
        /// <param name="transactionId">Related transaction</param>
        [Route("addressbooks/{addressbookId}")]
        [Description("Updates a addressbook")]
        [SwaggerTag("Admin:AddressBooks")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(AddressBook), Description = "AddressBook updated successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "AddressBook not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(Core.InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PostAddressBookUpdate(
            [Description("Unique identifier of the addressbook")]
            string addressbookId,
            [FromBody, Description("Data specifying the properties to update")]
            AddressBookData data,
            [Description("Related transaction")]
            [DefaultValue(null)]
            string transactionId = null)
        {
            // The try/finally makes the cleanup of the request body run after every return below,
            // including the 400, 403 and 404 paths.
            try
            {
                // Binding and validation errors are reported before the API is touched, so an
                // invalid body never reaches UpdateAddressBook.
                if (!this.ModelState.IsValid)
                    return BadRequest(this.ModelState);

                // A missing body, such as an empty request, is answered with 500 and not 400; the
                // finally block still runs but skips the null body.
                if (data == null)
                    return InternalServerError();

                // exists stays false unless the API calls the callback with a non-null original,
                // and in that case the action ends in 404 whatever result holds.
                bool exists = false;

                var api = this.GetAdminApi();
                AddressBook result = null;

                try
                {
                    // The callback receives the stored address book before the change is applied.
                    // Recording whether it is non-null is how this action tells an update from a
                    // missing id, and the callback always returns true.
                    result = api.UpdateAddressBook(User.Identity.Name, transactionId, addressbookId, data, (original) =>
                    {
                        exists = original != null;
                        return true;
                    });
                }
                catch (ArgumentException ex)
                {
                    // The exception is added to model state under "AddressBook", and the 400
                    // response is built from that model state.
                    this.ModelState.AddModelError("AddressBook", ex);
                    return BadRequest(this.ModelState);
                }
                catch (UnauthorizedAccessException)
                {
                    // A rights failure raised by the API maps to 403, kept apart from the 401 that
                    // the route metadata lists for unauthenticated callers.
                    return StatusCode(HttpStatusCode.Forbidden);
                }

                // Existence comes from the callback and not from result, so the callback must have
                // seen a non-null original for 200 to be returned.
                if (!exists)
                    return NotFound();

                // The response holds the address book as UpdateAddressBook returned it after
                // applying the changes.
                return Ok(result);

            }
            finally
            {
                // The null guard is needed because the finally block also runs after the null-body
                // return above.
                if (data != null)
                    ApiHelper.RemoveModifiedProperties(data);
            }
        }

        /// <summary>
        /// Creates a addressbook
        /// </summary>
        /// <param name="data">JSON object with the properties of the addressbook to create</param>
        /// <param name="transactionId">Related transaction</param>
        [Route("addressbooks")]
        [Description("Creates a addressbook")]
        [SwaggerTag("Admin:AddressBooks")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(AddressBook), Description = "AddressBook created successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(Core.InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PostAddressBookCreate(
            [FromBody, Description("Data specifying the properties of the addressbook to create")]
            AddressBookCreationData data,
            [Description("Related transaction")]
            [DefaultValue(null)]
            string transactionId = null)
        {
            // Same try/finally shape as the update action, so the body cleanup in the finally
            // block runs on every return.
            try
            {
                // Invalid model state short-circuits to 400 before any creation is attempted.
                if (!this.ModelState.IsValid)
                    return BadRequest(this.ModelState);

                // As in the update action, a null body yields 500.
                if (data == null)
                    return InternalServerError();

                var api = this.GetAdminApi();
                AddressBook result = null;

                try
                {
                    // Creation takes no existence callback; the API either returns the new address
                    // book or throws one of the two exceptions handled below.
                    result = api.CreateAddressBook(User.Identity.Name, transactionId, data);
                }
                catch (ArgumentException ex)
                {
                    // Argument problems raised during creation are reported as 400 through model
                    // state, under the same "AddressBook" key.
                    this.ModelState.AddModelError("AddressBook", ex);
                    return BadRequest(this.ModelState);
                }
                catch (UnauthorizedAccessException)
                {
                    // A caller without the rights to create receives 403.
                    return StatusCode(HttpStatusCode.Forbidden);
                }

                // CreatedAtRoute produces a 201 whose Location header comes from the route named
                // "AdminControllerGetAddressBook", with {addressbookId} filled from result.Id. For
                // example, Id "ab1" gives a location ending in addressbooks/ab1. Reading result.Id
                // means this path expects CreateAddressBook to return an item.
                return CreatedAtRoute<AddressBook>("AdminControllerGetAddressBook", new
                {
                    addressbookId = result.Id
                }, result);

            }
            finally
            {
                // The guard covers the null-body return, which also passes through this finally
                // block.
                if (data != null)
                    ApiHelper.RemoveModifiedProperties(data);
            }
        }

        /// <summary>
        /// Create or replaces a addressbook
        /// </summary>
        /// <param name="addressbookId">Unique identifier of the addressbook</param>
        /// <param name="data">JSON object with the properties of the addressbook to create or replace</param>
        /// <param name="transactionId">Related transaction</param>
        [Route("addressbooks/{addressbookId}")]
        [Description("Create or replaces a addressbook")]
        [SwaggerTag("Admin:AddressBooks")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(AddressBook), Description = "AddressBook replaced successfully")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(AddressBook), Description = "AddressBook created successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(Core.InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PutAddressBookCreateOrReplace(
            [Description("Unique identifier of the addressbook")]
            string addressbookId,
            [FromBody, Description("Data specifying the properties of the addressbook to create or replace")]
            AddressBookCreationData data,
            [Description("Related transaction")]
            [DefaultValue(null)]
            string transactionId = null)
        {
            // Same try/finally shape as the other address-book write actions, so the body is
            // cleaned up on every exit.
            try
            {
                // Validation failures return 400 before the API decides between creating and
                // replacing.
                if (!this.ModelState.IsValid)
                    return BadRequest(this.ModelState);

                // A null body gives 500 here too.
                if (data == null)
                    return InternalServerError();

                // The value of exists is set only inside the callback and selects the status code:
                // true means replace (200), false means create (201).
                bool exists = false;

                var api = this.GetAdminApi();
                AddressBook result = null;

                try
                {
                    // The callback sees the stored address book for addressbookId, or null when
                    // there is none. That is how the controller learns which of the two operations
                    // the API carried out.
                    result = api.CreateOrReplaceAddressBook(User.Identity.Name, transactionId, addressbookId, data, (original =>
                    {
                        exists = original != null;
                        return true;
                    }));
                }
                catch (ArgumentException ex)
                {
                    // Argument errors from create-or-replace become a 400 carrying the updated
                    // model state.
                    this.ModelState.AddModelError("AddressBook", ex);
                    return BadRequest(this.ModelState);
                }
                catch (UnauthorizedAccessException)
                {
                    // Rights failures from create-or-replace become 403.
                    return StatusCode(HttpStatusCode.Forbidden);
                }

                // Example: a PUT to addressbooks/ab1 when ab1 already exists passes a non-null
                // original, exists becomes true, and the reply is 200 with the replaced item.
                if (exists)
                    return Ok(result);

                // When no original existed, the reply is 201. Its Location is built from
                // result.Id, not from the addressbookId route value, so it points at whatever id
                // the API gave the item.
                return CreatedAtRoute<AddressBook>("AdminControllerGetAddressBook", new
                {
                    addressbookId = result.Id
                }, result);


            }
            finally
            {
                // The guard is needed because the finally block also runs after the null-body
                // return.
                if (data != null)
                    ApiHelper.RemoveModifiedProperties(data);
            }
        }

        /// <summary>
        /// Creates a addressbook
        /// </summary>
        /// <param name="data">JSON object with the properties of the addressbook to create</param>
        /// <param name="transactionId">Related transaction</param>
        [Route("addressbooks")]
        [Description("Creates a addressbook")]
        [SwaggerTag("Admin:AddressBooks")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(AddressBook), Description = "AddressBook created successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(Core.InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PutAddressBookCreate(
            [FromBody, Description("Data specifying the properties of the addressbook to create")]
            AddressBookCreationData data,
            [Description("Related transaction")]
            [DefaultValue(null)]
            string transactionId = null)
        {
            // PUT on the collection runs the POST action itself, so both verbs give the same
            // responses, including the validation, the status codes and the body cleanup done
            // there.
            return this.PostAddressBookCreate(data, transactionId);
        }

        /// <summary>
        /// Deletes a addressbook
        /// </summary>
        /// <param name="addressbookId">Unique identifier of the addressbook</param>
        /// <param name="cascade">Specifies if related items are affected.</param>
        /// <param name="transactionId">Related transaction</param>
        [Route("addressbooks/{addressbookId}")]
        [Description("Deletes a addressbook")]
        [SwaggerTag("Admin:AddressBooks")]
        [SwaggerResponse(HttpStatusCode.NoContent, Description = "AddressBook deleted successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(Core.InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "AddressBook not found")]
        public IHttpActionResult DeleteAddressBook(
            [Description("Unique identifier of the addressbook")]
            string addressbookId,
            [Description("Specifies if related items are affected.")]
            [DefaultValue(false)]
            bool cascade = false,
            [Description("Related transaction")]
            [DefaultValue(null)]
            string transactionId = null)
        {
            // No model-state check comes first here, since this action binds no body.
            var api = this.GetAdminApi();
            // The value of exists holds the API's boolean result, so a failed or missing delete
            // leaves it false.
            bool exists = false;

            try
            {
                // DeleteAddressBook's own bool return decides existence; the callback records
                // nothing and always returns true. cascade is passed as the final argument.
                exists = api.DeleteAddressBook(User.Identity.Name, transactionId, addressbookId, (original) =>
                {
                    return true;
                }, cascade);
            }
            catch (ArgumentException ex)
            {
                // Argument errors during deletion are reported as 400 through model state.
                this.ModelState.AddModelError("AddressBook", ex);
                return BadRequest(this.ModelState);
            }
            catch (UnauthorizedAccessException)
            {
                // Rights failures during deletion map to 403.
                return StatusCode(HttpStatusCode.Forbidden);
            }

            // A true result gives 204 with no body, and false falls through to 404.
            if (exists)
                return StatusCode(HttpStatusCode.NoContent);

            return NotFound();
        }

        #endregion

        #region AddressBookEntrys

        /// <summary>
        /// Gets the list of entries related to an addressbook
        /// </summary>
        /// <param name="addressbookId">Unique identifier of the addressbook</param>
        /// <param name="allowOutdated">Specifies if outdated value are accepted.</param>
        [Route("addressbooks/{addressbookId}/entries")]
        [Description("Gets the list of entries related to an addressbook")]
        [SwaggerTag("Admin:AddressBooks")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(List<AddressBookEntrySummary>), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "AddressBook not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        public IHttpActionResult GetAddressBookEntrysList(
            [Description("Unique identifier of the addressbook")]
            string addressbookId,
            [Description("Specifies if outdated value are accepted.")]
            [DefaultValue(false)]
            bool allowOutdated = false)
        {
            // Entries are requested by the parent address book id; the API returns null rather
            // than an empty list when that address book cannot be resolved.
            var list = this.GetAdminApi().GetAddressBookEntrysList(User.Identity.Name, addressbookId, allowOutdated);
            // Only null leads to 404, so an address book with no entries still answers 200 with an
            // empty array.
            if (list == null)
                return NotFound();

            // The sequence is copied into a List<AddressBookEntrySummary>, so it is enumerated
            // once here, before serialization.
            return Ok(new List<AddressBookEntrySummary>(list));
        }

        /// <summary>
        /// Gets details about a addressBookEntry
        /// </summary>
        /// <param name="addressBookEntryId">Unique identifier of the addressBookEntry</param>
        [Route("addressbooks/{addressbookId}/entries/{addressBookEntryId}", Name = "AdminControllerGetAddressBookEntry")]
        [Description("Gets details about a addressBookEntry")]
        [SwaggerTag("Admin:AddressBooks")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(AddressBookEntry), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "AddressBook or entry not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        public IHttpActionResult GetAddressBookEntry(
            [Description("Unique identifier of the addressBookEntry")]
            string addressBookEntryId,
            [Description("Specifies if outdated value are accepted.")]
            [DefaultValue(false)]
            bool allowOutdated = false)
        {
            // The entry is looked up by its own id for the caller, and a null result means not
            // found.
            var result = this.GetAdminApi().GetAddressBookEntry(User.Identity.Name, addressBookEntryId, allowOutdated);
            if (result == null)
                return NotFound();

            return Ok(result);
        }

        /// <summary>
        /// Update a addressBookEntry
        /// </summary>
        /// <param name="addressBookEntryId">Unique identifier of the addressBookEntry</param>
        /// <param name="data">JSON object with properties to be updated</param>
        /// <param name="transactionId">Related transaction</param>
        [Route("addressbooks/{addressbookId}/entries/{addressBookEntryId}")]
        [Description("Update a addressBookEntry")]
        [SwaggerTag("Admin:AddressBooks")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(AddressBookEntry), Description = "Link between addressbook and addressBookEntry updated successfully")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(AddressBookEntry), Description = "Link between addressbook and addressBookEntry created successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "AddressBook or entry not found")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(Core.InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PostAddressBookEntryUpdate(
            [Description("Unique identifier of the addressBookEntry")]
            string addressBookEntryId,
            [FromBody, Description("Data specifying the properties to update")]
            AddressBookEntryData data,
            [Description("Related transaction")]
            [DefaultValue(null)]
            string transactionId = null)
        {
            // The API object is obtained before validation, but it is not used until validation
            // passes.
            var api = this.GetAdminApi();

            // An invalid body returns 400 before any update is attempted.
            if (!this.ModelState.IsValid)
                return BadRequest(this.ModelState);

            // A missing body gives 500, matching the address-book actions.
            if (data == null)
                return InternalServerError();

            // Unlike the address-book update, this action decides not-found from a null result and
            // not from the callback.
            AddressBookEntry result = null;
            try
            {
                // The callback here records nothing and always returns true.
                result = api.UpdateAddressBookEntry(User.Identity.Name, transactionId, addressBookEntryId, data, (original) =>
                {
                    return true;
                });
            }
            catch (ArgumentException ex)
            {
                // Argument errors go into model state under the same "AddressBook" key used
                // throughout the controller.
                this.ModelState.AddModelError("AddressBook", ex);
                return BadRequest(this.ModelState);
            }
            catch (UnauthorizedAccessException)
            {
                // Rights failures map to 403.
                return StatusCode(HttpStatusCode.Forbidden);
            }

            // A null result from UpdateAddressBookEntry is reported as 404.
            if (result == null)
                return NotFound();

            return Ok(result);
        }

        /// <summary>
        /// Create or replace a addressBookEntry
        /// </summary>
        /// <param name="addressbookId">Unique identifier of the addressbook</param>
        /// <param name="addressBookEntryId">Unique identifier of the addressBookEntry</param>
        /// <param name="data">JSON object with properties of the AddressBookEntry</param>
        /// <param name="transactionId">Related transaction</param>
        [Route("addressbooks/{addressbookId}/entries/{addressBookEntryId}")]
        [Description("Create or replace a addressBookEntry")]
        [SwaggerTag("Admin:AddressBooks")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(AddressBookEntry), Description = "Link between addressbook and addressBookEntry replaced successfully")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(AddressBookEntry), Description = "Link between addressbook and addressBookEntry created successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "AddressBook or entry not found")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(Core.InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PutAddressBookEntryCreateOrReplace(
            [Description("Unique identifier of the addressbook")]
            string addressbookId,
            [Description("Unique identifier of the addressBookEntry")]
            string addressBookEntryId,
            [FromBody, Description("Data specifying the properties to update")]
             AddressBookEntryCreationData data,
            [Description("Related transaction")]
            [DefaultValue(null)]
            string transactionId = null)
        {
            // The API object is obtained before validation, as in the entry update action.
            var api = this.GetAdminApi();

            // An invalid body returns 400 before create-or-replace runs.
            if (!this.ModelState.IsValid)
                return BadRequest(this.ModelState);

            // A null body gives 500.
            if (data == null)
                return InternalServerError();

            // The value of exists selects between 200 and 201 once a non-null result is in hand.
            bool exists = false;
            AddressBookEntry result = null;
            try
            {
                // Both the address book id and the entry id are passed, and the callback records
                // whether an entry was already stored under that id.
                result = api.CreateOrReplaceAddressBookEntry(User.Identity.Name, transactionId, addressbookId, addressBookEntryId, data, (original) =>
                {
                    exists = original != null;
                    return true;
                });
            }
            catch (ArgumentException ex)
            {
                // Argument errors become 400 through model state.
                this.ModelState.AddModelError("AddressBook", ex);
                return BadRequest(this.ModelState);
            }
            catch (UnauthorizedAccessException)
            {
                // Rights failures map to 403.
                return StatusCode(HttpStatusCode.Forbidden);
            }

            // Null is checked before exists, so a call that produced no entry gives 404 even if
            // the callback set exists.
            if (result == null)
                return NotFound();

            // A pre-existing entry that was replaced is returned with 200.
            if (exists)
                return Ok(result);

            // Location is built from the two route values, not from the result. For example, ab1
            // and e7 fill the named route "AdminControllerGetAddressBookEntry" as
            // addressbooks/ab1/entries/e7.
            return CreatedAtRoute<AddressBookEntry>("AdminControllerGetAddressBookEntry", new
            {
                addressbookId,
                addressBookEntryId
            }, result);
        }

        /// <summary>
        /// Remove a addressBookEntry
        /// </summary>
        /// <param name="addressBookEntryId">Unique identifier of the addressBookEntry</param>
        /// <param name="transactionId">Related transaction</param>
        [Route("addressbooks/{addressbookId}/entries/{addressBookEntryId}")]
        [Description("Remove a addressBookEntry")]
        [SwaggerTag("Admin:AddressBooks")]
        [SwaggerResponse(HttpStatusCode.NoContent, Description = "Link between addressbook and addressBookEntry removed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "AddressBook or entry not found")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(Core.InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult DeleteAddressBookEntry(
            [Description("Unique identifier of the addressBookEntry")]
            string addressBookEntryId,
            [Description("Related transaction")]
            [DefaultValue(null)]
            string transactionId = null)
        {
            // This action binds no body, so there is no model-state check and no finally cleanup.
            var api = this.GetAdminApi();

            bool exists = false;
            bool deleted = false;
            try
            {
                // The callback sets exists and always returns true, but the response below is
                // chosen from the returned bool deleted alone.
                deleted = api.DeleteAddressBookEntry(User.Identity.Name, transactionId, addressBookEntryId, (original) =>
                {
                    exists = original != null;
                    return true;
                });
            }
            catch (ArgumentException ex)
            {
                // Argument errors during entry removal become 400 through model state.
                this.ModelState.AddModelError("AddressBook", ex);
                return BadRequest(this.ModelState);
            }
            catch (UnauthorizedAccessException)
            {
                // Rights failures during entry removal map to 403.
                return StatusCode(HttpStatusCode.Forbidden);
            }

            // A successful removal gives 204 with no body; anything else gives 404.
            if (deleted)
                return StatusCode(HttpStatusCode.NoContent);

            return NotFound();
        }

        #endregion

        #region Plannings

        /// <summary>
        /// Gets a list of plannings
        /// </summary>
        /// <param name="fromMarker">Starting item (allowing pagination)</param>
        [Route("plannings")]
        [Description("Gets a list of plannings")]
        [SwaggerTag("Admin:Plannings")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(List<PlanningSummary>), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        public IHttpActionResult GetPlanningsList(
            [Description("Starting item (allowing pagination)")]
            [DefaultValue(null)]
            string fromMarker = null,
            [DefaultValue(false)]
            bool allowOutdated = false)
        {
            // Plannings are listed for the authenticated caller, with allowOutdated passed through
            // unchanged.
            var list = this.GetAdminApi().GetPlanningsList(User.Identity.Name, allowOutdated);
            // Only a null list maps to 404, so an empty list still gives 200.
            if (list == null)
                return NotFound();

            // Copying into a List<PlanningSummary> enumerates the returned sequence once, before
            // serialization.
            return Ok(new List<PlanningSummary>(list));
        }

        /// <summary>
        /// Gets detailed information about a planning
        /// </summary>
        /// <param name="planningId">Unique identifier of the planning</param>
        [Route("plannings/{planningId}", Name = "AdminControllerGetPlanning")]
        [Description("Gets detailed information about a planning")]
        [SwaggerTag("Admin:Plannings")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Planning), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Planning not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        public IHttpActionResult GetPlanning(
            [Description("Unique identifier of the planning")]
            string planningId,
            [DefaultValue(false)]
            bool allowOutdated = false)
        {
            // The planning is looked up by its route id for the caller; null means unknown.
            var result = this.GetAdminApi().GetPlanning(User.Identity.Name, planningId, allowOutdated);
            if (result == null)
                return NotFound();

            // The planning is returned exactly as the API supplied it.
            return Ok(result);
        }

        #endregion

    }
}
