using System.Collections.Specialized;
using System.Net.Mail;
using System.Text;
using System.Xml;

namespace ZalriRex.Tools.Mail
{
	public delegate void MailItemEventHandler(IMailContext context, IMailItem mailItem);
	public delegate bool MailItemExistsEventHandler(IMailContext context, IMailItem mailItem);
	public delegate bool MailIdExistsEventHandler(IMailContext context, string linkId);
	public delegate void MailItemSentEventHandler(IMailContext context, MailMessage message);

	/// <summary>
	/// A source and sink of mails (a mail server account, ...), built by the mail controller by type name with
	/// its name: GlobalSettings are set, then Load, Start; Poll is called in turn with the others' polls.
	/// What it finds is told through the events; the controller keeps the mails.
	/// </summary>
	public interface IMailProvider
	{
		string ProviderId { get; }
		bool Debug { get; set; }
		NameValueCollection GlobalSettings { get; }

		bool Load(object configuration);
		bool Start();
		void Unload();
		void Poll();

		/// <summary>The context (mailbox) of that id, or null.</summary>
		IMailContext GetContext(string contextId);
		void DumpHtmlStatus(StringBuilder builder);
		void SendMessage(MailMessage message);

		event MailItemEventHandler MailItemAdded;
		event MailItemEventHandler MailItemUpdated;
		event MailItemEventHandler MailItemRemoved;
		event MailItemExistsEventHandler MailItemExists;
		event MailItemSentEventHandler MailItemSent;
	}

	/// <summary>A provider that asks by id whether a mail is known before fetching it, and loads one mail by its link.</summary>
	public interface IMailProvider2 : IMailProvider
	{
		event MailIdExistsEventHandler MailIdExists;
		IMailItem LoadMessage(IMailContext context, string linkId);
	}

	/// <summary>A provider that serves several accounts, each given by an activity's provider configuration.</summary>
	public interface IMailProvider3 : IMailProvider
	{
		bool LoadAccount(XmlNode configuration, string accountId);
		void UnloadAccount(string accountId);
	}

	/// <summary>A mailbox of a provider.</summary>
	public interface IMailContext
	{
		IMailProvider Provider { get; }
		string ContextId { get; }
		IMailAddress PrimaryAddress { get; }
		/// <summary>The mailbox's own address, which replies are sent from.</summary>
		string Description { get; }
	}

	/// <summary>Changes a mail before the controller keeps it; false drops the mail.</summary>
	public interface IMailTransformer
	{
		bool TransformMailItem(IMailItem mailItem, string settings);
	}
}
