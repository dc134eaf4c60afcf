namespace Belnolia.DispatcherWellKnown
{
	/// <summary>Names of the dispatcher's shared triggers and data keys of contacts.</summary>
	public static partial class Contact
	{
		public static partial class Triggers
		{
			/// <summary>Fired on a contact to merge the given NameValueCollection into its conversation's properties.</summary>
			public const string MergeProperties = "@@MergeProperties";
		}

		public static partial class Data
		{
			/// <summary>The contact's conversation properties (a NameValueCollection).</summary>
			public const string Properties = "@@Properties";
		}
	}
}
