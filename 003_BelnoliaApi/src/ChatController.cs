using System.Net;
using System.Web.Http;
using System.Web.Http.Description;
using Belnolia.Api.Annotations;
using Belnolia.Api.Core;
using Belnolia.Api.Models;
using Belnolia.Api.Models.Chat;
using System;
using System.ComponentModel;

namespace Belnolia.Api
{
    /// <summary>
    /// The prefix is fixed here, while the admin links read theirs at run time; routes below are
    /// relative to it.
    /// </summary>
    [BelnoliaAuthorize]
    [Version(2016, 230)]
    [RoutePrefix("channels/chat")]
    [Description("Chat conversation handling")]
    public class ChatController : ApiController, IApiInterface
    {
        #region Conversations
        
        /// <summary>
        /// This and the create action share one route; Web API tells them apart by the Get and Post
        /// name prefixes, so renaming a method can change which HTTP verb it answers.
        /// </summary>
        [Route("conversations")]
        [Description("Gets a list of active chat conversations")]
        [ResponseType(typeof(List<ChatConversationSummary>))]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception))]
        public IHttpActionResult GetConversationsList([Description("Marker"), DefaultValue(null)] string fromMarker = null)
        {
            // Always an empty list, whatever marker is given.
            return Ok(new List<ChatConversationSummary>());
        }
        
        [Route("conversations")]
        [Description("Request to create a new chat conversations")]
        [ResponseType(typeof(ChatConversation))]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception))]
        public IHttpActionResult PostConversationsRequest([Description("Conversation request")] ChatConversationRequest conversationRequest)
        {
            // The request body is not read; an empty conversation is returned with status 200.
            return Ok(new ChatConversation());
        }

        [Route("conversations/{conversationId}")]
        [Description("Gets detailed information about an active chat conversation")]
        [ResponseType(typeof(ChatConversation))]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception))]
        public IHttpActionResult GetConversation([Description("Unique identifier of the conversation")] string conversationId)
        {
            // Returns an empty conversation for any id, so an unknown id never gives a not-found
            // result.
            return Ok(new ChatConversation());
        }

        #endregion //Conversations

        #region Actions
       
        [Route("conversations/{conversationId}/actions")]
        [Description("Gets the history of a chat conversation")]
        [ResponseType(typeof(List<ChatAction>))]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception))]
        public IHttpActionResult GetConversationHistory([Description("Unique identifier of the conversation")] string conversationId, [Description("Marker"), DefaultValue(null)] string fromMarker = null)
        {
            // Replies with a conversation, not the list of actions the response type declares, so
            // the body and the published description disagree.
            return Ok(new ChatConversation());
        }


        [Route("conversations/{conversationId}/actions")]
        [Description("Post a new action to a chat conversation")]
        [ResponseType(typeof(ChatAction))]
        [SwaggerResponse(HttpStatusCode.NotFound, typeof(ErrorModel))]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception))]
        public IHttpActionResult PostConversation([Description("Unique identifier of the conversation")] string conversationId, 
            [Description("Action to add to the conversation")] SignedItem<ChatActionRequest> chatActionRequest)
        {
            // The signed request is not checked or stored; the declared not-found response is
            // never produced here.
            return Ok(new ChatAction());
        }
        #endregion

        #region Parties

        [Route("conversations/{conversationId}/parties")]
        [Description("Gets detailed information about a party in a chat conversation")]
        [ResponseType(typeof(List<ChatParty>))]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception))]
        public IHttpActionResult GetParties([Description("Unique identifier of the conversation")] string conversationId)
        {
            // Empty list for any conversation id.
            return Ok(new List<ChatParty>());
        }

        /// <summary>
        /// Shares its route with the list action; the Post prefix selects the verb.
        /// </summary>
        [Route("conversations/{conversationId}/parties")]
        [Description("Gets detailed information about a party in a chat conversation")]
        [ResponseType(typeof(ChatParty))]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception))]
        public IHttpActionResult PostParty([Description("Unique identifier of the conversation")] string conversationId,
         [Description("Description of the party to add")]ChatPartyRequest partyRequest)
        {
            return Ok(new ChatParty());
        }

        /// <summary>
        /// The route template names both ids, and each one binds to the parameter of the same name.
        /// </summary>
        [Route("conversations/{conversationId}/parties/{partyId}")]
        [Description("Gets detailed information about a party in a chat conversation")]
        [ResponseType(typeof(ChatParty))]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception))]
        public IHttpActionResult GetParty([Description("Unique identifier of the conversation")] string conversationId,
         [Description("Unique identifier of the party")] string partyId)
        {
            return Ok(new ChatParty());
        }

        /// <summary>
        /// This and the get above share a route and differ only by verb prefix. The update body is
        /// ignored.
        /// </summary>
        [Route("conversations/{conversationId}/parties/{partyId}")]
        [Description("Gets detailed information about a party in a chat conversation")]
        [ResponseType(typeof(ChatParty))]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception))]
        public IHttpActionResult PostPartyUpdate(
            [Description("Unique identifier of the conversation")] string conversationId,
            [Description("Unique identifier of the party")] string partyId,
            [Description("Changes requested to the party")]SignedItem<ChatPartyUpdate> partyUpdate)
        {
            return Ok(new ChatParty());
        }


        /// <summary>
        /// The route holds a partyId but the method has no such parameter, so the party value in
        /// the path goes unused and the reply does not depend on it.
        /// </summary>
        [Route("conversations/{conversationId}/parties/{partyId}/actions")]
        [Description("Gets the history of a chat conversation party")]
        [ResponseType(typeof(List<ChatAction>))]
        [SwaggerResponse(HttpStatusCode.NotFound, typeof(ErrorModel))]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception))]
        public IHttpActionResult GetPartyActions([Description("Unique identifier of the conversation")] string conversationId, [Description("Marker"), DefaultValue(null)] string fromMarker = null)
        {
            // Always empty, so the declared not-found response never occurs.
            return Ok(new List<ChatAction>());
        }

        [Route("conversations/{conversationId}/parties/{partyId}/actions")]
        [Description("Post a new action to a chat conversation party")]
        [ResponseType(typeof(ChatAction))]
        [SwaggerResponse(HttpStatusCode.NotFound, typeof(ErrorModel))]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception))]
        public IHttpActionResult PostPartyAction([Description("Unique identifier of the conversation")] string conversationId,
          [Description("Unique identifier of the party")] string partyId,  
        [Description("Action to add to the party")] SignedItem<ChatActionRequest> chatActionRequest)
        {
            // Answers with an empty action for any conversation, party and body.
            return Ok(new ChatAction());
        }
        #endregion
    }
}
