/*
 * Models a fetched mail as interfaces for its readers and as settable base classes for the code
 * that fills them. BaseMailItem starts with empty headers, receivers and attachments, so a reader
 * can add to them without creating them first. Attachments are exposed as a List on the class but
 * only as an IEnumerable through the interface.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net.Mail;

namespace ZalriRex.Tools.Mail
{
	public interface IMailAddress
	{
		string FullName { get; }
		string Address { get; }
	}

	/// <summary>A mail as a provider hands it over; LinkId is its id in the provider's mailbox.</summary>
	public interface IMailItem
	{
		IMailContext Context { get; }
		string LinkId { get; }
		string LinkTag { get; }
		NameValueCollection Headers { get; }
		IMailAddress From { get; }
		MailAddressList To { get; }
		DateTime SendTime { get; }
		string Subject { get; }
		string HtmlBody { get; }
		string TextBody { get; }
		IEnumerable<IMailAttachment> Attachments { get; }
	}

	public interface IMailAttachment
	{
		string AttachmentId { get; }
		string Name { get; }
		string Disposition { get; }
		string ContentType { get; }
		byte[] Content { get; }
	}

	/// <summary>An address as written in a mail ("Name &lt;box@host&gt;" or "box@host").</summary>
	public class BaseMailAddress : IMailAddress
	{
		/// <summary>
		/// Holds the text exactly as given; Address is derived from it.
		/// </summary>
		private string m_FullName;

		public BaseMailAddress() { }

		public BaseMailAddress(string fullName)
		{
			FullName = fullName;
		}

		/// <summary>Setting it finds the address in the text.</summary>
		public string FullName
		{
			get { return m_FullName; }
			set
			{
				m_FullName = value;
				// Address is reset first, so an empty or blank value leaves Address null instead
				// of the previous address.
				Address = null;

				if (!string.IsNullOrWhiteSpace(value))
				{
					// MailAddress extracts box@host from "Name <box@host>". Text it cannot parse
					// becomes the address as it is, trimmed.
					try { Address = new MailAddress(value.Trim()).Address; }
					catch (FormatException) { Address = value.Trim(); }
				}
			}
		}

		public string Address { get; private set; }

		public override string ToString()
		{
			return m_FullName ?? "";
		}
	}

	/// <summary>The receivers of a mail; written as one text, separated by ';'.</summary>
	public class MailAddressList : List<IMailAddress>
	{
		public override string ToString()
		{
			// Each receiver is written with its ToString, so BaseMailAddress entries keep their
			// full text, as in "A <a@x>;b@y".
			return string.Join(";", ConvertAll(a => a.ToString()));
		}
	}

	public class BaseMailAttachment : IMailAttachment
	{
		public string AttachmentId { get; set; }
		public string Name { get; set; }
		public string Disposition { get; set; }
		public string ContentType { get; set; }
		public byte[] Content { get; set; }
	}

	public class BaseMailItem : IMailItem
	{
		public BaseMailItem(IMailContext context)
		{
			Context = context;
			Headers = new NameValueCollection();
			To = new MailAddressList();
			Attachments = new List<IMailAttachment>();
		}

		public IMailContext Context { get; set; }
		public virtual string LinkId { get; set; }
		public string LinkTag { get; set; }
		public NameValueCollection Headers { get; private set; }
		public IMailAddress From { get; set; }
		public MailAddressList To { get; private set; }
		public DateTime SendTime { get; set; }
		public string Subject { get; set; }
		public string HtmlBody { get; set; }
		public string TextBody { get; set; }
		public List<IMailAttachment> Attachments { get; private set; }

		/// <summary>
		/// The interface view returns the same list, so attachments added later are seen through it
		/// too.
		/// </summary>
		IEnumerable<IMailAttachment> IMailItem.Attachments { get { return Attachments; } }
	}
}
