using System;
using System.Collections.Specialized;
using System.IO;
using System.Net.Mail;
using System.Text;
using ZalriRex.Tools.Mail;

namespace Belnolia.Links.Mail
{
	public static class MailConstants
	{
		/// <summary>The dispatcher's service item of the mail providers; its data: provider id = "application id&amp;provider id[suffix]". Mail contacts carry it as their shared data.</summary>
		public const string DispatcherEmailProviders = "Belnolia.Service.EmailProviders";
	}

	/// <summary>The context of a mail handed in through the controller's URL rather than fetched by a provider.</summary>
	public class InjectedMailContext : IMailContext
	{
		private static readonly IMailProvider s_Provider = new InjectedMailProvider();

		public IMailProvider Provider { get { return s_Provider; } }
		public string ContextId { get { return "Injected"; } }
		public IMailAddress PrimaryAddress { get { return new BaseMailAddress(); } }
		public string Description { get { return ""; } }

		/// <summary>The source of injected mails: nothing to poll, no mailbox to send from.</summary>
		private class InjectedMailProvider : IMailProvider
		{
			public string ProviderId { get { return "Injected"; } }
			public bool Debug { get; set; }
			public NameValueCollection GlobalSettings { get; } = new NameValueCollection();
			public bool Load(object configuration) { return true; }
			public bool Start() { return true; }
			public void Unload() { }
			public void Poll() { }
			public IMailContext GetContext(string contextId) { return null; }
			public void DumpHtmlStatus(StringBuilder builder) { }
			public void SendMessage(MailMessage message) { throw new NotSupportedException("An injected mail has no mailbox to send from."); }
			public event MailItemEventHandler MailItemAdded { add { } remove { } }
			public event MailItemEventHandler MailItemUpdated { add { } remove { } }
			public event MailItemEventHandler MailItemRemoved { add { } remove { } }
			public event MailItemExistsEventHandler MailItemExists { add { } remove { } }
			public event MailItemSentEventHandler MailItemSent { add { } remove { } }
		}
	}

	/// <summary>A mail kept as an .eml file: its link is the file's path, its id the file's name.</summary>
	public class EmlMessage : BaseMailItem
	{
		public EmlMessage(IMailContext context) : base(context) { }

		public string EmlLink { get; set; }

		public override string LinkId
		{
			get { return string.IsNullOrEmpty(EmlLink) ? null : Path.GetFileNameWithoutExtension(EmlLink.Replace('\\', '/')); }
			set { }
		}
	}
}
