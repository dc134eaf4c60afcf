/*
 * Holds the constant texts that MailControllerApplication builds requests, commands, dispatcher
 * calls, log lines and SQL from. The SQL part comes in two layers: check queries and create
 * scripts that build the tables, procedures, trigger and indexes if they are missing, then
 * parameterised statements whose {0} the caller fills with a schema name. A mail row's life is
 * driven by the InzStatus guards in those statements, which are traced at each statement below.
 */
namespace ZalriRex.MailController
{
	// The texts of MailControllerApplication: settings, URL commands, dispatcher keys and triggers, log texts,
	// and the SQL of its database (SQL Server). Tables: [dbo].[DispatcherContact], one row per mail (InzStatus:
	// 0 waiting, 1 queued, 4 with an agent, 90 and over done, below 0 abandoned); [Mail].[Attachment], the files of
	// the mails; [dbo].[ActivityHistory], what became of them; [Transfer].[InternalTransfer], the forwards to agents and queues.
	public partial class MailControllerApplication
	{
		#region Settings and URL

		const string strSettingAppUrl						= "AppUrl";
		const string strSettingPreProcessor					= "PreProcessor";
		// Provider keys: "Provider:<type name>[;Id:<name>]" = "<setting>=<value>;..."
		const string strProviderKeyPrefix					= "Provider:";
		const string strProviderNamePrefix					= "Id:";
		const string strProviderAddressSuffix				= "&MultiAccount";
		/// <summary>
		/// Matches the context node itself when it is a Provider element, as well as Provider
		/// elements at any depth below it.
		/// </summary>
		const string strProviderConfigXPath					= "descendant-or-self::Provider";
		const string strProviderIdAttribute					= "id";
		/// <summary>
		/// A single backslash character.
		/// </summary>
		const string strContextSeparator					= "\\";
		/// <summary>
		/// Guid "D" format gives 32 hex digits and 4 hyphens, 36 characters in all, which fits the
		/// nvarchar(36) ID and TaskId columns.
		/// </summary>
		const string strGuidFormat							= "D";
		const string strDocumentUrlSuffix					= "";

		/// <summary>
		/// Names of URL query parameters and arguments read by the commands that follow.
		/// </summary>
		const string strCmd									= "cmd";
		const string strParamItemId							= "id";
		const string strParamNoInjection					= "noinjection";
		const string strParamFileName						= "filename";
		const string strParamOriginalName					= "originalname";
		const string strParamContextId						= "contextid";
		const string strParamEmlLink						= "emllink";
		const string strArgFrom								= "from";
		const string strArgTo								= "to";
		const string strArgSubject							= "subject";
		const string strPrmdtaTask							= "prmdta";
		const string strEmlcntTask							= "emlcnt";

		/// <summary>
		/// Command names accepted through the URL.
		/// </summary>
		const string strCmdGetEMLPath						= "GetEMLPath";
		const string strCmdGetEMLContents					= "GetEMLContents";
		const string strCmdGetEMLMetadata					= "GetEMLMetadata";
		const string strCmdGetPolledData					= "GetPolledData";
		const string strCmdGetParameters					= "GetParameters";
		const string strCmdGetQuote							= "GetQuote";
		const string strCmdFileAttach						= "FileAttach";
		const string strCmdAppendAttachment					= "AppendAttachment";
		const string strCmdFileUpload						= "FileUpload";
		const string strCmdInjectMail						= "InjectMail";
		const string strCmdEmailControllerDebugOn			= "DebugOn";
		const string strCmdEmailControllerDebugOff			= "DebugOff";
		const string strCmdEmailControllerPutEML			= "PutEML";
		const string strCmdEmailControllerReload			= "Reload";
		const string strCmdEmailControllerGetV2ControlID	= "GetV2ControlID";
		const string strCmdEmailControllerWriteDebug		= "WriteDebug";

		const string strInjectMailReply						= "OK";
		const string strInline								= "inline";
		/// <summary>
		/// Prefix that marks a line as an attachment line.
		/// </summary>
		const string strAttachmentLinePrefix				= "@attachment=";
		/// <summary>
		/// Joins fields within one value.
		/// </summary>
		const string strFieldSeparator						= "|";
		/// <summary>
		/// Declares UTF-8 in the HTML head so the browser decodes the mail content as UTF-8.
		/// </summary>
		const string strEmlContentHeader					= "<html><head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\" /></head>";
		const string strHtmlStart							= "\r";
		const string strHtmlEnd								= "\n";
		const string strHtmlBreak							= "<br />";
		/// <summary>
		/// Adds CRLF after the HTML break so the generated source keeps its line breaks too.
		/// </summary>
		const string strHtmlNewLine							= "<br />\r\n";
		/// <summary>
		/// The quote pieces come in the same order as the columns strGetQuoteSource reads: date
		/// (CallTime), From, Subject, then a blank line before the body (TextBody).
		/// </summary>
		const string strQuoteHeader							= "<br /><hr /><b>Date:</b> ";
		const string strQuoteFrom							= "<br /><b>From:</b> ";
		const string strQuoteSubject						= "<br /><b>Subject:</b> ";
		const string strQuoteBody							= "<br /><br />";

		#endregion

		#region Mails

		const string strEmailSubject						= "Subject";
		/// <summary>
		/// Reply prefix for subjects.
		/// </summary>
		const string strEmailSubjectExValue					= "RE: ";
		/// <summary>
		/// Forward prefix for subjects.
		/// </summary>
		const string strExternalForwardSubject				= "FW: ";
		const string strInternalForwardTarget				= "internal";
		const string strForwardUnknownDestinationWarning	= "The forward destination is neither an agent, a queue nor a mail address.";
		// GET for senders "tt:"/"tw:": {0} the account, {1} the answer.
		const string strTwitterUrlDataPost					= "http://localhost/twitter/post?to={0}&text={1}";

		#endregion

		#region Dispatcher

		/// <summary>
		/// Dispatcher trigger names. Each starts with "@@".
		/// </summary>
		const string strTriggerQueueContact					= "@@QueueContact";
		const string strTriggerContactUpdated				= "@@ContactUpdated";
		const string strTriggerContactReconsidered			= "@@ContactReconsidered";
		const string strTriggerContactDisconnected			= "@@ContactDisconnected";
		const string strTriggerEmployeeAvailable			= "@@EmployeeAvailable";
		const string strTriggerConsultEnded					= "@@ConsultEnded";
		const string strTriggerContactStopped				= "@@ContactStopped";
		const string strTriggerTransferRequest				= "@@TransferRequest";
		const string strTriggerForwardRequest				= "@@ForwardRequest";
		const string strTriggerReleaseContact				= "@@ReleaseContact";

		/// <summary>
		/// Generic contact attribute slots in use: Attribute1 reserved, Attribute2 originator,
		/// Attribute3 activity id, Attribute4 subject.
		/// </summary>
		const string strContactOriginator					= "Attribute2";
		const string strContactDestination					= "Destination";
		const string strContactSubject						= "Attribute4";
		const string strContactActivityId					= "Attribute3";
		const string strContactReserved						= "Attribute1";
		const string strContactReservedValue				= "";
		const string strContactCustomerId					= "@@CustomerId";
		const string strContactContentLink					= "Redirect";
		const string strContactSkills						= "Skills";
		const string strContactLanguage						= "Language";
		const string strContactContactListId				= "ContactListId";
		const string strContactPluginId						= "_PluginId";
		const string strContactInitialProfit				= "_InitialProfit";
		/// <summary>
		/// Contact key holding the agent id.
		/// </summary>
		const string strContactAgentId						= "AgentId";
		const string strDefaultContactState					= "0";

		#endregion

		#region Log

		/// <summary>
		/// Log keys: the base key plus ".Providers" and ".Polling" subkeys.
		/// </summary>
		const string strLogKey								= "MailController";
		const string strLogKeyProviders						= "MailController.Providers";
		const string strLogKeyPolling						= "MailController.Polling";
		/// <summary>
		/// Message format. {0} is the provider name.
		/// </summary>
		const string strLoadingProviderLog					= "Loading mail provider '{0}' ({1}).";
		const string strUnloadingProviderLog				= "Unloading mail provider '{0}'.";
		const string strProviderLoadFailedLog				= "Mail provider '{0}' ({1}) did not load.";
		const string strProviderStartFailedLog				= "Mail provider '{0}' ({1}) did not start.";
		const string strLoadingAccountLog					= "Loading the mail account of activity '{0}' into provider '{1}'.";
		const string strUnloadingAccountLog					= "Unloading the mail account of activity '{0}'.";
		const string strProviderNotMultiAccountLog			= "Mail provider '{0}' serves one account only.";
		const string strAdminAccessFromDomainLog			= "Taking the admin data (AdminAccess) from the domain.";
		const string strAdminAccessMissingLog				= "The domain has no admin data (AdminAccess): the mail controller can't start.";
		const string strReloadRequestLog					= "Reloading the mail providers.";
		const string strGetV2ControlIdLog					= "Loading a mail by its link.";
		/// <summary>
		/// Ends with a space because the task id is appended straight after it.
		/// </summary>
		const string strTaskNotFoundLog						= "No mail for task ";

		#endregion

		#region SQL: names and parameters

		const string strMailSchema							= "Mail";
		const string strTransferSchema						= "Transfer";
		const string strProviderID							= "ProviderID";
		const string strDispatcherContext					= "ProviderID";
		const string strMailData							= "MailData";
		/// <summary>
		/// Name of the Size column of the attachment table.
		/// </summary>
		const string strColumnSize							= "Size";

		const string strID									= "@ID";
		const string strQueueID								= "@QueueID";
		const string strLinkId								= "@LinkId";
		const string strActivityId							= "@ActivityId";
		const string strCampaignId							= "@CampaignId";
		const string strQueue								= "@Skills";
		const string strQueueByLang							= "@LanguageId";
		const string strCustomerId							= "@CustomerId";
		const string strContactListId						= "@ContactListId";
		const string strApiVersion							= "@ApiVersion";
		const string strParamInzStatus						= "@InzStatus";
		const string strParamContext						= "@Context";
		const string strParamFrom							= "@From";
		const string strParamTo								= "@To";
		const string strParamSendTime						= "@SendTime";
		const string strParamHeaders						= "@Headers";
		const string strParamSubject						= "@Subject";
		const string strParamHtmlBody						= "@HtmlBody";
		const string strParamTextBody						= "@TextBody";
		const string strParamLinkTag						= "@LinkTag";
		const string strParamAttachmentId					= "@AttachmentId";
		const string strParamName							= "@Name";
		const string strParamDisposition					= "@Disposition";
		const string strParamContentType					= "@ContentType";
		const string strParamPath							= "@Path";
		const string strParamFiles							= "@Files";
		const string strParamFile							= "@File";
		const string strParamCheckSum						= "@CheckSum";

		#endregion

		#region SQL: database objects (checked and created by Load)

		/// <summary>
		/// OBJECT_ID gives NULL when there is no user table (type U) of that name. The table checks
		/// return NULL or an id, while the procedure, trigger and index checks return a count.
		/// </summary>
		const string strCheckActivityHistoryTable			= "SELECT OBJECT_ID(N'[dbo].[ActivityHistory]', N'U')";
		const string strCreateActivityHistoryTable			= @"CREATE TABLE [dbo].[ActivityHistory] (
	[ID] nvarchar(36) NOT NULL, [ActivityId] nvarchar(50) NULL, [CampaignId] nvarchar(50) NULL, [QueueId] nvarchar(50) NULL,
	[InzStatus] int NOT NULL, [Time] datetime NOT NULL DEFAULT GETDATE())";
		/// <summary>
		/// sp_addextendedproperty fails if the property already exists, so these three belong right
		/// after the table is created. The doubled quote in N'The mail''s ...' is an escaped quote.
		/// </summary>
		const string strActivityHistoryProperty1			= "EXEC sys.sp_addextendedproperty N'MS_Description', N'What became of each mail', N'SCHEMA', N'dbo', N'TABLE', N'ActivityHistory'";
		const string strActivityHistoryProperty2			= "EXEC sys.sp_addextendedproperty N'MS_Description', N'The mail''s task id', N'SCHEMA', N'dbo', N'TABLE', N'ActivityHistory', N'COLUMN', N'ID'";
		const string strActivityHistoryProperty3			= "EXEC sys.sp_addextendedproperty N'MS_Description', N'The mail''s status when it ended', N'SCHEMA', N'dbo', N'TABLE', N'ActivityHistory', N'COLUMN', N'InzStatus'";

		/// <summary>
		/// The attachment table has no check of its own and is created in the same batch as
		/// DispatcherContact.
		/// </summary>
		const string strCheckDispatcherContactTable			= "SELECT OBJECT_ID(N'[dbo].[DispatcherContact]', N'U')";
		/// <summary>
		/// CREATE SCHEMA must be the only statement in its batch, so it runs through EXEC. New rows
		/// start at InzStatus 0 and ConsultState 0.
		/// </summary>
		const string strCreateDispatcherContactTable		= @"CREATE TABLE [dbo].[DispatcherContact] (
	[ID] nvarchar(36) NOT NULL PRIMARY KEY, [ProviderID] nvarchar(255) NOT NULL, [LinkId] nvarchar(255) NULL, [LinkTag] nvarchar(255) NULL,
	[Headers] nvarchar(max) NULL, [From] nvarchar(max) NOT NULL, [To] nvarchar(max) NOT NULL, [Subject] nvarchar(max) NOT NULL,
	[TextBody] nvarchar(max) NULL, [HtmlBody] nvarchar(max) NULL, [CallTime] datetime NOT NULL, [InzStatus] int NOT NULL DEFAULT 0,
	[NextPolling] datetime NULL, [DefaultQueueID] nvarchar(50) NULL, [CampaignId] nvarchar(50) NULL, [ParentCampaignId] nvarchar(50) NULL,
	[Skills] nvarchar(max) NULL, [LanguageId] nvarchar(100) NULL, [CustomerId] nvarchar(100) NULL, [ContactListId] nvarchar(100) NULL,
	[XmlData] nvarchar(max) NULL, [InputParameters] nvarchar(max) NULL, [MailData] nvarchar(max) NULL, [Quote] nvarchar(max) NULL,
	[Files] nvarchar(max) NULL, [CheckSum] nvarchar(100) NULL, [ConsultState] int NOT NULL DEFAULT 0, [ApiVersion] int NOT NULL DEFAULT 0);
IF SCHEMA_ID(N'" + strMailSchema + @"') IS NULL EXEC('CREATE SCHEMA [" + strMailSchema + @"]');
CREATE TABLE [" + strMailSchema + @"].[Attachment] (
	[TaskId] nvarchar(36) NOT NULL, [id] nvarchar(255) NOT NULL, [Name] nvarchar(255) NOT NULL, [Disposition] nvarchar(50) NULL,
	[Location] nvarchar(255) NULL, [Path] nvarchar(1024) NOT NULL, [Size] int NULL)";

		/// <summary>
		/// Looks in the Transfer schema rather than dbo.
		/// </summary>
		const string strCheckInternalTransferTable			= "SELECT OBJECT_ID(N'[" + strTransferSchema + "].[InternalTransfer]', N'U')";
		/// <summary>
		/// Same EXEC wrapping around CREATE SCHEMA as for the mail schema.
		/// </summary>
		const string strCreateInternalTransferTable			= @"IF SCHEMA_ID(N'" + strTransferSchema + @"') IS NULL EXEC('CREATE SCHEMA [" + strTransferSchema + @"]');
CREATE TABLE [" + strTransferSchema + @"].[InternalTransfer] ([ID] nvarchar(36) NOT NULL, [QueueId] nvarchar(50) NULL, [ApiVersion] int NOT NULL, [Time] datetime NOT NULL DEFAULT GETDATE())";
		const string strInternalTransferProperty			= "EXEC sys.sp_addextendedproperty N'MS_Description', N'Mails forwarded to an agent or a queue', N'SCHEMA', N'" + strTransferSchema + "', N'TABLE', N'InternalTransfer'";

		/// <summary>
		/// Yields 0 or 1.
		/// </summary>
		const string strCheckProcAddActivity				= "SELECT COUNT(*) FROM sys.procedures WHERE object_id = OBJECT_ID(N'[dbo].[AddActivity]')";
		/// <summary>
		/// Logs one history row. Time takes its GETDATE() default, and NOCOUNT suppresses the
		/// row-count message.
		/// </summary>
		const string strCreateProcAddActivity				= @"CREATE PROCEDURE [dbo].[AddActivity] @ID nvarchar(36), @ActivityId nvarchar(50), @CampaignId nvarchar(50), @QueueID nvarchar(50), @InzStatus int AS
SET NOCOUNT ON;
INSERT INTO [dbo].[ActivityHistory] ([ID], [ActivityId], [CampaignId], [QueueId], [InzStatus]) VALUES (@ID, @ActivityId, @CampaignId, @QueueID, @InzStatus)";

		// The mails to look at: new or waiting ones whose time has come, and abandoned ones.
		const string strCheckProcDispatcher					= "SELECT COUNT(*) FROM sys.procedures WHERE object_id = OBJECT_ID(N'[dbo].[Dispatcher]')";
		/// <summary>
		/// A row at -1 is picked at any time. A row at 0 whose NextPolling is later than now is
		/// skipped until then. Rows from 1 up are left alone. Oldest CallTime comes first.
		/// </summary>
		const string strCreateProcDispatcher				= @"CREATE PROCEDURE [dbo].[Dispatcher] AS
SELECT * FROM [dbo].[DispatcherContact] WHERE [InzStatus] < 0 OR ([InzStatus] = 0 AND ([NextPolling] IS NULL OR [NextPolling] <= GETDATE())) ORDER BY [CallTime]";

		const string strCheckProcGetMailInfos				= "SELECT COUNT(*) FROM sys.procedures WHERE object_id = OBJECT_ID(N'[dbo].[GetMailInfos]')";
		const string strCreateProcGetMailInfos				= @"CREATE PROCEDURE [dbo].[GetMailInfos] @ID nvarchar(36) AS
SELECT * FROM [dbo].[DispatcherContact] WHERE [ID] = @ID";

		// The agent left the mail: it waits in its queue again.
		const string strCheckProcResetAgent					= "SELECT COUNT(*) FROM sys.procedures WHERE object_id = OBJECT_ID(N'[dbo].[ResetAgent]')";
		/// <summary>
		/// Only rows at 1 to 89 drop back to 0. Finished (90 and over) and abandoned (below 0) rows
		/// stay as they are.
		/// </summary>
		const string strCreateProcResetAgent				= @"CREATE PROCEDURE [dbo].[ResetAgent] @ID nvarchar(36) AS
UPDATE [dbo].[DispatcherContact] SET [InzStatus] = 0 WHERE [ID] = @ID AND [InzStatus] BETWEEN 1 AND 89";

		const string strCheckTriggerRemoveDeleted			= "SELECT COUNT(*) FROM sys.triggers WHERE object_id = OBJECT_ID(N'[dbo].[RemoveDeleted]')";
		/// <summary>
		/// Works on the deleted pseudo-table, so a multi-row delete clears the attachment rows of
		/// every deleted mail. It removes rows only, not the files their Path points to.
		/// </summary>
		const string strCreateTriggerRemoveDeleted			= @"CREATE TRIGGER [dbo].[RemoveDeleted] ON [dbo].[DispatcherContact] AFTER DELETE AS
SET NOCOUNT ON;
DELETE FROM [" + strMailSchema + @"].[Attachment] WHERE [TaskId] IN (SELECT [ID] FROM deleted)";

		// Indexes on the columns the lookups go by.
		const string strCheckObject06						= "SELECT COUNT(*) FROM sys.indexes WHERE name = N'IX_DispatcherContact_LinkId'";
		/// <summary>
		/// Index checks go by index name alone, in any table.
		/// </summary>
		const string strCreateObject06						= "CREATE INDEX [IX_DispatcherContact_LinkId] ON [dbo].[DispatcherContact] ([LinkId])";
		const string strCheckObject07						= "SELECT COUNT(*) FROM sys.indexes WHERE name = N'IX_DispatcherContact_ProviderID'";
		const string strCreateObject07						= "CREATE INDEX [IX_DispatcherContact_ProviderID] ON [dbo].[DispatcherContact] ([ProviderID])";
		const string strCheckObject08						= "SELECT COUNT(*) FROM sys.indexes WHERE name = N'IX_DispatcherContact_InzStatus'";
		const string strCreateObject08						= "CREATE INDEX [IX_DispatcherContact_InzStatus] ON [dbo].[DispatcherContact] ([InzStatus])";
		const string strCheckObject09						= "SELECT COUNT(*) FROM sys.indexes WHERE name = N'IX_Attachment_TaskId'";
		const string strCreateObject09						= "CREATE INDEX [IX_Attachment_TaskId] ON [" + strMailSchema + "].[Attachment] ([TaskId])";
		const string strCheckObject10						= "SELECT COUNT(*) FROM sys.indexes WHERE name = N'IX_ActivityHistory_ID'";
		const string strCreateObject10						= "CREATE INDEX [IX_ActivityHistory_ID] ON [dbo].[ActivityHistory] ([ID])";

		#endregion

		#region SQL: statements ({0}: the schema)

		// At start the dispatcher holds no mail: the queued ones wait again, the abandoned ones go.
		const string strCleanup								= "UPDATE [{0}].[DispatcherContact] SET [InzStatus] = 0 WHERE [InzStatus] BETWEEN 1 AND 89; DELETE FROM [{0}].[DispatcherContact] WHERE [InzStatus] < 0";
		/// <summary>
		/// {0} also names the schema of the procedure called.
		/// </summary>
		const string strSelectMailBoxes						= "EXEC [{0}].[Dispatcher]";
		const string strGetMailInfos						= "EXEC [{0}].[GetMailInfos] @ID";
		/// <summary>
		/// Finds a mail already stored for the same provider and link, so it is not inserted twice.
		/// </summary>
		const string strCheckMailExists						= "SELECT [ID] FROM [{0}].[DispatcherContact] WHERE [ProviderID] = @Context AND [LinkId] = @LinkId";
		/// <summary>
		/// Same lookup by link only, across all providers.
		/// </summary>
		const string strSelectTaskByLinkId					= "SELECT [ID] FROM [{0}].[DispatcherContact] WHERE [LinkId] = @LinkId";
		const string strInsertMail							= "INSERT INTO [{0}].[DispatcherContact] ([ID], [ProviderID], [From], [To], [CallTime], [Headers], [Subject], [HtmlBody], [TextBody], [LinkId], [LinkTag]) VALUES (@ID, @Context, @From, @To, @SendTime, @Headers, @Subject, @HtmlBody, @TextBody, @LinkId, @LinkTag)";
		const string strDeleteMailByTask					= "DELETE FROM [{0}].[DispatcherContact] WHERE [ID] = @ID";
		/// <summary>
		/// Stores the routing data and moves the row to 1, where Dispatcher no longer returns it.
		/// </summary>
		const string strUpdateDispatcherContact				= "UPDATE [{0}].[DispatcherContact] SET [CampaignId] = @ActivityId, [ParentCampaignId] = @CampaignId, [DefaultQueueID] = @QueueID, [Skills] = @Skills, [LanguageId] = @LanguageId, [CustomerId] = @CustomerId, [ContactListId] = @ContactListId, [InzStatus] = 1 WHERE [ID] = @ID";
		/// <summary>
		/// Same routing fields, with InzStatus left as it is.
		/// </summary>
		const string strUpdateDispatcherContactNoStatus		= "UPDATE [{0}].[DispatcherContact] SET [CampaignId] = @ActivityId, [ParentCampaignId] = @CampaignId, [DefaultQueueID] = @QueueID WHERE [ID] = @ID";
		const string strDeleteDispatcherContact				= "DELETE FROM [{0}].[DispatcherContact] WHERE [ID] = @ID";
		const string strDeleteOnKORefusedDispatcher			= "EXEC [{0}].[AddActivity] @ID, @ActivityId, @CampaignId, @QueueID, @InzStatus; UPDATE [{0}].[DispatcherContact] SET [CampaignId] = @ActivityId, [ParentCampaignId] = @CampaignId, [DefaultQueueID] = @QueueID, [Skills] = @Skills, [LanguageId] = @LanguageId, [CustomerId] = @CustomerId, [ContactListId] = @ContactListId, [InzStatus] = @InzStatus WHERE [ID] = @ID";
		/// <summary>
		/// Only a row at 0 or 1 moves to 1. A row at 4 (with an agent) is left alone, so the caller
		/// sees 0 rows affected.
		/// </summary>
		const string strQueueDispatcherContact				= "UPDATE [{0}].[DispatcherContact] SET [DefaultQueueID] = @QueueID, [InzStatus] = 1 WHERE [ID] = @ID AND [InzStatus] BETWEEN 0 AND 1";
		/// <summary>
		/// Sends the row back to waiting for one minute. Delayed at 10:00, it is returned by
		/// Dispatcher from 10:01. Finished and abandoned rows are not touched.
		/// </summary>
		const string strDelayDispatcherContact				= "UPDATE [{0}].[DispatcherContact] SET [InzStatus] = 0, [NextPolling] = DATEADD(minute, 1, GETDATE()) WHERE [ID] = @ID AND [InzStatus] BETWEEN 0 AND 89";
		const string strAgentDisconnectDispatcherContact	= "EXEC [{0}].[ResetAgent] @ID";
		/// <summary>
		/// Marks a live row (0 to 89) as being with an agent.
		/// </summary>
		const string strAgentEndOfProcessDispatcherContact	= "UPDATE [{0}].[DispatcherContact] SET [InzStatus] = 4 WHERE [ID] = @ID AND [InzStatus] BETWEEN 0 AND 89";
		/// <summary>
		/// Any row at 0 or above, finished ones included, becomes -1. Dispatcher then returns it on
		/// every run, and the start-up cleanup deletes it.
		/// </summary>
		const string strDisconnectedMail					= "UPDATE [{0}].[DispatcherContact] SET [InzStatus] = -1 WHERE [ID] = @ID AND [InzStatus] >= 0";
		/// <summary>
		/// Sets 99 whatever the current status, with no guard.
		/// </summary>
		const string strDeleteMailScript					= "UPDATE [{0}].[DispatcherContact] SET [InzStatus] = 99 WHERE [ID] = @ID";
		/// <summary>
		/// ConsultState is a column of its own, apart from InzStatus.
		/// </summary>
		const string strGetConsultState						= "SELECT [ConsultState] FROM [{0}].[DispatcherContact] WHERE [ID] = @ID";
		const string strEndCallConsult						= "UPDATE [{0}].[DispatcherContact] SET [ConsultState] = 90 WHERE [ID] = @ID";
		/// <summary>
		/// NOCOUNT is on around the insert, so the reported affected-row count is the update's
		/// alone. The mail returns to 0 with its new queue, so Dispatcher hands it out again.
		/// </summary>
		const string strEndCallConsultOnAgent1				= "SET NOCOUNT ON; INSERT INTO [" + strTransferSchema + "].[InternalTransfer] ([ID], [QueueId], [ApiVersion]) VALUES (@ID, @QueueID, @ApiVersion); SET NOCOUNT OFF; UPDATE [{0}].[DispatcherContact] SET [DefaultQueueID] = @QueueID, [ApiVersion] = @ApiVersion, [InzStatus] = 0 WHERE [ID] = @ID";
		/// <summary>
		/// 95 and 96 are both in the finished range (90 and over), so Dispatcher drops the row.
		/// </summary>
		const string strEndInternalForwardScriptOnAgent		= "UPDATE [{0}].[DispatcherContact] SET [ApiVersion] = @ApiVersion, [InzStatus] = 95 WHERE [ID] = @ID";
		const string strEndOfConsultProcessingOnAgent		= "UPDATE [{0}].[DispatcherContact] SET [ApiVersion] = @ApiVersion, [InzStatus] = 96 WHERE [ID] = @ID";
		/// <summary>
		/// Reads TextBody.
		/// </summary>
		const string strGetFileEML							= "SELECT [TextBody] FROM [{0}].[DispatcherContact] WHERE [ID] = @ID";
		/// <summary>
		/// Reads HtmlBody.
		/// </summary>
		const string strGetEMLContent						= "SELECT [HtmlBody] FROM [{0}].[DispatcherContact] WHERE [ID] = @ID";
		const string strGetPolledDataInbound				= "SELECT * FROM [{0}].[DispatcherContact] WHERE [ID] = @ID";
		const string strGetQuote							= "SELECT [Quote] FROM [{0}].[DispatcherContact] WHERE [ID] = @ID";
		/// <summary>
		/// The source fields for building a quote, in the order the quote texts are put together.
		/// </summary>
		const string strGetQuoteSource						= "SELECT [CallTime], [From], [Subject], [TextBody] FROM [{0}].[DispatcherContact] WHERE [ID] = @ID";
		/// <summary>
		/// Replaces the whole InputParameters list.
		/// </summary>
		const string strSetAttachmentPath					= "UPDATE [{0}].[DispatcherContact] SET [InputParameters] = @Files WHERE [ID] = @ID";
		const string strGetAttachment						= "SELECT [InputParameters] FROM [{0}].[DispatcherContact] WHERE [ID] = @ID";
		/// <summary>
		/// Appends with a comma. NULL or empty becomes "a.pdf", and a second call gives
		/// "a.pdf,b.pdf". CheckSum is overwritten on each append.
		/// </summary>
		const string strAppendAttachment					= "UPDATE [{0}].[DispatcherContact] SET [InputParameters] = CASE WHEN ISNULL([InputParameters], N'') = N'' THEN @File ELSE [InputParameters] + N',' + @File END, [CheckSum] = @CheckSum WHERE [ID] = @ID";
		/// <summary>
		/// Replaces Files.
		/// </summary>
		const string strMmdUploadFile						= "UPDATE [{0}].[DispatcherContact] SET [Files] = @File WHERE [ID] = @ID";

		// {0}: the mail schema ({1}: the ids, joined by "," by the caller).
		const string strAddAttachment						= "INSERT INTO [{0}].[Attachment] ([TaskId], [id], [Name], [Disposition], [Location], [Path]) VALUES (@ID, @AttachmentId, @Name, @Disposition, @ContentType, @Path)";
		/// <summary>
		/// Looks an attachment up by its id alone, whatever its task.
		/// </summary>
		const string strGetFile								= "SELECT [Location], [Path] FROM [{0}].[Attachment] WHERE [id] = @AttachmentId";
		/// <summary>
		/// Size may be NULL for rows added by strAddAttachment.
		/// </summary>
		const string strGetPollDataOutbound					= "SELECT [id], [Name], [Location], [Size] FROM [{0}].[Attachment] WHERE [TaskId] = @ID";
		const string strAttachmentsSelect					= "SELECT [Name], [Location], [Path] FROM [{0}].[Attachment] WHERE [TaskId] = @ID";
		/// <summary>
		/// With QUOTED_IDENTIFIER OFF, SQL Server reads the double-quoted text as a string literal,
		/// not as a column name.
		/// </summary>
		const string strGetAttachmentIn						= "SET QUOTED_IDENTIFIER OFF; SELECT [Name], [Path] FROM [{0}].[Attachment] WHERE [TaskId] = @ID AND [id] IN (\"{1}\")";
		/// <summary>
		/// Same quoting rule, returning id and Name.
		/// </summary>
		const string strGetMailInputParameters				= "SET QUOTED_IDENTIFIER OFF; SELECT [id], [Name] FROM [{0}].[Attachment] WHERE [TaskId] = @ID AND [id] IN (\"{1}\")";

		#endregion
	}
}
