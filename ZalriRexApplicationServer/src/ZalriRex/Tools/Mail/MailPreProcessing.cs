using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using ZalriRex.Admin;

namespace ZalriRex.Tools.Mail
{
	/// <summary>What the controller decides for a new mail, which an activity's preprocessor may change.</summary>
	public class MailProcessingData
	{
		public string ActivityId { get; set; }
		public string QueueId { get; set; }
		public int InitialProfit { get; set; }
		/// <summary>500 and more: the mail is refused and not dispatched.</summary>
		public int Status { get; set; }
		public DateTime NextPolling { get; set; }
		/// <summary>Bit 2: the text body is the contact's content itself.</summary>
		public int ContentType { get; set; }
		public string Title { get; set; }
		public string CustomerId { get; set; }
		public string ContactListId { get; set; }
		public NameValueCollection DynamicParameters { get; set; }
		public Skill Language { get; set; }
		public List<Skill> Skills { get; private set; } = new List<Skill>();

		public class Skill
		{
			public Skill(string id, int requestedLevel, int minimumLevel)
			{
				Id = id;
				RequestedLevel = requestedLevel;
				MinimumLevel = minimumLevel;
			}

			public string Id { get; private set; }
			public int RequestedLevel { get; private set; }
			public int MinimumLevel { get; private set; }
		}
	}

	/// <summary>An activity's preprocessor, told the mail's context name and task id.</summary>
	public interface IMailPreProcessor
	{
		void PreProcessMailItem(string contextName, string taskId, MailProcessingData data, AdminAccess adminAccess);
	}

	/// <summary>An activity's preprocessor, given the mail itself.</summary>
	public interface IMailPreProcessor2
	{
		void PreProcessMailItem(IMailContext context, IMailItem mailItem, MailProcessingData data, AdminAccess adminAccess);
	}
}
