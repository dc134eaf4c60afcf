/*
 * Exposes the conversations of the domain's chat applications over HTTP, for listing and starting
 * conversations, reading and posting actions, and adding, reading and updating parties. Nearly
 * every route first locates its conversation with FindConversation, which searches the chat
 * applications in order, and answers 404 with an ErrorModel through Missing when none holds it.
 * Creating a conversation or adding a party returns a signature over "conversationId/partyId" made
 * by the domain's EncryptionService. Later party updates and actions must carry that signature in
 * a SignedItem, and IsSignedBy checks it before anything changes, answering 403 on a mismatch. The
 * ToModel overloads turn application objects into the API models.
 */
using System.Net;
using System.Web.Http;
using System.Web.Http.Description;
using Belnolia.Api.Annotations;
using Belnolia.Api.Core;
using Belnolia.Api.Models;
using Belnolia.Api.Models.Chat;
using System;
using System.ComponentModel;
using System.Linq;
using App = Belnolia.Applications;

namespace Belnolia.Api
{
    /// <summary>
    /// The prefix is fixed here, while the admin links read theirs at run time; routes below are
    /// relative to it. The routes work on the conversations of the chat applications (ChatApp) of the
    /// hosting application's domain; a party is a member of a conversation, known by its id.
    /// </summary>
    [BelnoliaAuthorize]
    [Version(2016, 230)]
    [RoutePrefix("channels/chat")]
    [Description("Chat conversation handling")]
    public class ChatController : ApiController, IApiInterface
    {
        #region Conversations
        
        /// <summary>
        /// Lists the active conversations across all chat applications, each as an id and its
        /// waiting flag.
        /// </summary>
        [Route("conversations")]
        [Description("Gets a list of active chat conversations")]
        [ResponseType(typeof(List<ChatConversationSummary>))]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception))]
        public IHttpActionResult GetConversationsList([Description("Marker"), DefaultValue(null)] string fromMarker = null)
        {
            var list = new List<ChatConversationSummary>();
            // Conversations is one shared collection, so a conversation is kept for an application
            // only when GetConversation for that application resolves to the very same object and
            // the application reports it active.
            foreach (App.ChatApp chatApp in ChatApps())
                foreach (App.ChatConversation conversation in App.ChatConversation.Conversations)
                    if (App.ChatConversation.GetConversation(chatApp, conversation.ConversationId) == conversation && chatApp.IsConversationActive(conversation.ConversationId))
                        list.Add(new ChatConversationSummary { Id = conversation.ConversationId, IsWaiting = conversation.IsWaiting });
            return Ok(list);
        }
        
        [Route("conversations")]
        [Description("Request to create a new chat conversations")]
        [ResponseType(typeof(ChatConversation))]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception))]
        public IHttpActionResult PostConversationsRequest([Description("Conversation request")] ChatConversationRequest conversationRequest)
        {
            // A new conversation always goes to the first chat application. This lookup comes
            // before the body check, so with no chat application even an empty body gives 404
            // rather than 400.
            App.ChatApp chatApp = ChatApps().FirstOrDefault();
            if (chatApp == null)
                return Missing("There is no chat application");
            if (conversationRequest == null)
                return BadRequest("A conversation request is required");
            // Without a party id in the request, a fresh GUID in "N" format (32 hex digits, no
            // hyphens) becomes the party's id.
            string partyId = conversationRequest.PartyId ?? Guid.NewGuid().ToString("N");
            string conversationId = chatApp.BeginConversation(partyId, conversationRequest.DisplayName, null, false);
            // A null id from BeginConversation is reported as 400.
            if (conversationId == null)
                return BadRequest("The conversation could not begin");
            ChatConversation reply = ToModel(chatApp, App.ChatConversation.GetConversation(chatApp, conversationId));
            // Only the requesting party's entry in the reply gets a signature. The client must
            // keep it to post actions or updates later, and it is null when the domain has no
            // EncryptionService.
            foreach (ChatParty party in reply.Parties.Where(p => p.Id == partyId))
                party.Signature = Sign(conversationId, partyId);
            return Ok(reply);
        }

        [Route("conversations/{conversationId}")]
        [Description("Gets detailed information about an active chat conversation")]
        [ResponseType(typeof(ChatConversation))]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception))]
        public IHttpActionResult GetConversation([Description("Unique identifier of the conversation")] string conversationId)
        {
            App.ChatApp chatApp;
            App.ChatConversation conversation = FindConversation(conversationId, out chatApp);
            if (conversation == null)
                return Missing("Unknown conversation " + conversationId);
            return Ok(ToModel(chatApp, conversation));
        }

        #endregion //Conversations

        #region Actions
       
        [Route("conversations/{conversationId}/actions")]
        [Description("Gets the history of a chat conversation")]
        [ResponseType(typeof(List<ChatAction>))]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception))]
        public IHttpActionResult GetConversationHistory([Description("Unique identifier of the conversation")] string conversationId, [Description("Marker"), DefaultValue(null)] string fromMarker = null)
        {
            App.ChatApp chatApp;
            App.ChatConversation conversation = FindConversation(conversationId, out chatApp);
            if (conversation == null)
                return Missing("Unknown conversation " + conversationId);
            // If fromMarker is missing or not an integer, TryParse leaves from at 0 and the whole
            // history is returned. A fromMarker of "5" keeps the events whose EventIndex is 5 or
            // more.
            int from;
            int.TryParse(fromMarker, out from);
            return Ok(new List<ChatAction>(conversation.History.Where(e => e.EventIndex >= from).Select(ToModel)));
        }


        [Route("conversations/{conversationId}/actions")]
        [Description("Post a new action to a chat conversation")]
        [ResponseType(typeof(ChatAction))]
        [SwaggerResponse(HttpStatusCode.NotFound, typeof(ErrorModel))]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception))]
        public IHttpActionResult PostConversation([Description("Unique identifier of the conversation")] string conversationId, 
            [Description("Action to add to the conversation")] SignedItem<ChatActionRequest> chatActionRequest)
        {
            App.ChatApp chatApp;
            App.ChatConversation conversation = FindConversation(conversationId, out chatApp);
            if (conversation == null)
                return Missing("Unknown conversation " + conversationId);
            // The party id here comes from the signed body, not the route. A null body passes a
            // null party id, and Act then rejects the request with 400 before looking up any
            // member.
            return Act(conversation, chatActionRequest == null || chatActionRequest.Item == null ? null : chatActionRequest.Item.PartyId, chatActionRequest);
        }
        #endregion

        #region Parties

        [Route("conversations/{conversationId}/parties")]
        [Description("Gets detailed information about a party in a chat conversation")]
        [ResponseType(typeof(List<ChatParty>))]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception))]
        public IHttpActionResult GetParties([Description("Unique identifier of the conversation")] string conversationId)
        {
            App.ChatApp chatApp;
            App.ChatConversation conversation = FindConversation(conversationId, out chatApp);
            if (conversation == null)
                return Missing("Unknown conversation " + conversationId);
            // Parties are listed without signatures; only PostConversationsRequest and PostParty
            // hand one out.
            return Ok(new List<ChatParty>(conversation.Members.Select(ToModel)));
        }

        [Route("conversations/{conversationId}/parties")]
        [Description("Gets detailed information about a party in a chat conversation")]
        [ResponseType(typeof(ChatParty))]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception))]
        public IHttpActionResult PostParty([Description("Unique identifier of the conversation")] string conversationId,
         [Description("Description of the party to add")]ChatPartyRequest partyRequest)
        {
            App.ChatApp chatApp;
            App.ChatConversation conversation = FindConversation(conversationId, out chatApp);
            if (conversation == null)
                return Missing("Unknown conversation " + conversationId);
            if (partyRequest == null)
                return BadRequest("A party request is required");
            // As a member that joins through the chat application's pages: announced, and the
            // conversation no longer waits.
            string partyId = partyRequest.PartyId ?? Guid.NewGuid().ToString("N");
            // EnteringInformation is a format string: {0} gets the new party's name and {1} the
            // comma-separated names of the members present before the join. With "{0} joins {1}",
            // members Ann and Bo and newcomer Cy, the result is "Cy joins Ann, Bo". When the
            // setting is null, null is passed on.
            string entering = chatApp.Settings["EnteringInformation"];
            if (entering != null)
                entering = string.Format(entering, partyRequest.DisplayName, string.Join(", ", conversation.Members.Select(m => m.DisplayName)));
            // A false from AddMember is reported as the party already being present.
            if (!conversation.AddMember(partyId, partyRequest.DisplayName, partyRequest.AgentId, entering, null, true))
                return BadRequest("The party is already in the conversation");
            conversation.IsWaiting = false;
            ChatParty party = ToModel(conversation.GetMember(partyId));
            // The signature goes out only in this reply, so the joining client must keep it for
            // its later signed requests.
            party.Signature = Sign(conversationId, partyId);
            return Ok(party);
        }

        [Route("conversations/{conversationId}/parties/{partyId}")]
        [Description("Gets detailed information about a party in a chat conversation")]
        [ResponseType(typeof(ChatParty))]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception))]
        public IHttpActionResult GetParty([Description("Unique identifier of the conversation")] string conversationId,
         [Description("Unique identifier of the party")] string partyId)
        {
            App.ChatApp chatApp;
            App.ChatConversation conversation = FindConversation(conversationId, out chatApp);
            if (conversation == null)
                return Missing("Unknown conversation " + conversationId);
            // A conversation that exists but lacks this member still gives 404, with a message
            // naming the party.
            App.ChatConversation.ConversationMemberInfo member = conversation.GetMember(partyId);
            if (member == null)
                return Missing("Unknown party " + partyId);
            return Ok(ToModel(member));
        }

        /// <summary>
        /// This and the get above share a route and differ only by verb prefix.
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
            App.ChatApp chatApp;
            App.ChatConversation conversation = FindConversation(conversationId, out chatApp);
            if (conversation == null)
                return Missing("Unknown conversation " + conversationId);
            App.ChatConversation.ConversationMemberInfo member = conversation.GetMember(partyId);
            if (member == null)
                return Missing("Unknown party " + partyId);
            // The checks run in this order: unknown conversation or party gives 404, a missing
            // body gives 400, and a bad signature gives 403.
            if (partyUpdate == null || partyUpdate.Item == null)
                return BadRequest("A party update is required");
            // The signature must verify to exactly this conversation and party pair, so a
            // signature issued for another party or conversation is refused.
            if (!IsSignedBy(partyUpdate, conversationId, partyId))
                return StatusCode(HttpStatusCode.Forbidden);
            // Only the Leave flag is acted on. The reply maps the member object fetched before
            // leaving.
            if (partyUpdate.Item.Leave)
                chatApp.LeaveConversation(conversationId, partyId);
            return Ok(ToModel(member));
        }


        /// <summary>
        /// What the party may read, from the marker's entry on, or else from where it last read.
        /// </summary>
        [Route("conversations/{conversationId}/parties/{partyId}/actions")]
        [Description("Gets the history of a chat conversation party")]
        [ResponseType(typeof(List<ChatAction>))]
        [SwaggerResponse(HttpStatusCode.NotFound, typeof(ErrorModel))]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception))]
        public IHttpActionResult GetPartyActions([Description("Unique identifier of the conversation")] string conversationId, [Description("Unique identifier of the party")] string partyId, [Description("Marker"), DefaultValue(null)] string fromMarker = null)
        {
            App.ChatApp chatApp;
            App.ChatConversation conversation = FindConversation(conversationId, out chatApp);
            if (conversation == null)
                return Missing("Unknown conversation " + conversationId);
            int from;
            int.TryParse(fromMarker, out from);
            // GetMyHistory returns null for a party that isn't a member, which is reported as 404.
            // A from of 0 comes from a missing or unparsable marker.
            App.ChatEvent[] events = conversation.GetMyHistory(partyId, from);
            if (events == null)
                return Missing("Unknown party " + partyId);
            return Ok(new List<ChatAction>(events.Select(ToModel)));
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
            App.ChatApp chatApp;
            App.ChatConversation conversation = FindConversation(conversationId, out chatApp);
            if (conversation == null)
                return Missing("Unknown conversation " + conversationId);
            // Unlike PostConversation, the acting party is taken from the route.
            return Act(conversation, partyId, chatActionRequest);
        }
        #endregion

        #region Helpers

        /// <summary>The chat applications of the hosting application's domain, in the order of the settings.</summary>
        private System.Collections.Generic.IEnumerable<App.ChatApp> ChatApps()
        {
            // The ApiApplication is stored in the HTTP configuration's properties under
            // "ApiApplication". If it is absent or of another type, "as" yields null and the next
            // line throws a NullReferenceException.
            var api = RequestContext.Configuration.Properties["ApiApplication"] as ApiApplication;
            // OfType keeps only the applications that are ChatApp instances and skips every other
            // kind.
            return api.DomainSettings.Applications.Select(a => a.Application).OfType<App.ChatApp>();
        }

        /// <summary>
        /// Returns the conversation from the first chat application, in settings order, whose
        /// GetConversation finds the id. Both the result and the out application are null when none
        /// does.
        /// </summary>
        private App.ChatConversation FindConversation(string conversationId, out App.ChatApp chatApp)
        {
            foreach (App.ChatApp candidate in ChatApps())
            {
                App.ChatConversation conversation = App.ChatConversation.GetConversation(candidate, conversationId);
                if (conversation != null)
                {
                    chatApp = candidate;
                    return conversation;
                }
            }
            chatApp = null;
            return null;
        }

        /// <summary>The party says or whispers the request's content.</summary>
        private IHttpActionResult Act(App.ChatConversation conversation, string partyId, SignedItem<ChatActionRequest> request)
        {
            // Act answers in this order: 400 for a missing body, 404 for a non-member, then 403
            // for a bad signature.
            if (request == null || request.Item == null)
                return BadRequest("An action request is required");
            App.ChatConversation.ConversationMemberInfo member = conversation.GetMember(partyId);
            if (member == null)
                return Missing("Unknown party " + partyId);
            if (!IsSignedBy(request, conversation.ConversationId, partyId))
                return StatusCode(HttpStatusCode.Forbidden);
            App.ChatEventType type;
            // The type defaults to "Say". Enum.TryParse ignores case here and also accepts numeric
            // strings. Either a failed parse or a false from Say gives 400.
            if (!Enum.TryParse(request.Item.Type ?? "Say", true, out type) || !conversation.Say(member, (int)type, request.Item.Content))
                return BadRequest("A party can only say or whisper");
            // The reply is the History entry at the member's LastTransmit index, read after Say
            // has run.
            return Ok(ToModel(conversation.History[member.LastTransmit]));
        }

        /// <summary>The signature of the requests of a party, made with the domain's EncryptionService (none without one).</summary>
        private string Sign(string conversationId, string partyId)
        {
            var encryption = Encryption();
            // The signed token is the conversation id, a slash and the party id, for example
            // "c1/p9".
            return encryption == null ? null : encryption.SignToken(conversationId + "/" + partyId);
        }

        private bool IsSignedBy<T>(SignedItem<T> item, string conversationId, string partyId)
        {
            var encryption = Encryption();
            // VerifyToken must give back exactly the same "conversationId/partyId" string. Without
            // an EncryptionService every check fails, so every signed route answers 403. Callers
            // have already made sure the item isn't null.
            return encryption != null && encryption.VerifyToken(item.Signature) == conversationId + "/" + partyId;
        }

        private Belnolia.Cryptography.EncryptionService Encryption()
        {
            var api = RequestContext.Configuration.Properties["ApiApplication"] as ApiApplication;
            // The result is null when the domain has no "EncryptionService" entry or holds another
            // type under that name.
            return api.Domain["EncryptionService"] as Belnolia.Cryptography.EncryptionService;
        }

        private IHttpActionResult Missing(string message)
        {
            // Every not-found case in this controller goes through here, so clients always get a
            // 404 with an ErrorModel body carrying the message.
            return Content(HttpStatusCode.NotFound, new ErrorModel { Message = message });
        }

        /// <summary>
        /// IsActive is asked of the owning application at mapping time, and the parties are mapped
        /// without signatures.
        /// </summary>
        private static ChatConversation ToModel(App.ChatApp chatApp, App.ChatConversation conversation)
        {
            return new ChatConversation
            {
                Id = conversation.ConversationId,
                IsWaiting = conversation.IsWaiting,
                IsActive = chatApp.IsConversationActive(conversation.ConversationId),
                Parties = conversation.Members.Select(ToModel).ToList()
            };
        }

        private static ChatParty ToModel(App.ChatConversation.ConversationMemberInfo member)
        {
            // A party's Id in every response is the member's SessionId, the same id GetMember and
            // the party routes look it up by.
            return new ChatParty { Id = member.SessionId, DisplayName = member.DisplayName, AgentId = member.AgentId };
        }

        private static ChatAction ToModel(App.ChatEvent chatEvent)
        {
            // Index is the EventIndex that the fromMarker filters compare against. Type is the
            // enum name as text, and From and To are null when the event has no sender or
            // recipient.
            return new ChatAction
            {
                Index = chatEvent.EventIndex,
                Type = chatEvent.EventType.ToString(),
                Flags = chatEvent.Flags,
                From = chatEvent.From == null ? null : chatEvent.From.SessionId,
                To = chatEvent.To == null ? null : chatEvent.To.SessionId,
                Content = chatEvent.Content
            };
        }
        #endregion
    }
}
