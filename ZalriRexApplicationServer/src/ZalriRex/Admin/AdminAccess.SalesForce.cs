using System;
using System.Linq;

namespace ZalriRex.Admin
{
	public partial class AdminAccess
	{
		/// <summary>The qualification of that id (table "Qualification"), or null.</summary>
		public Qualification GetQualification(string qualificationId)
		{
			return Store.Records("Qualification").Where(r => string.Equals(Value(r.Value, "Id") ?? r.Key, qualificationId, StringComparison.OrdinalIgnoreCase))
				.Select(r => new Qualification { Id = Value(r.Value, "Id") ?? r.Key, CustomValue = Value(r.Value, "CustomValue"), Description = Value(r.Value, "Description") }).FirstOrDefault();
		}
	}

	/// <summary>A qualification given to a contact (table "Qualification").</summary>
	public partial class Qualification
	{
		public string Id { get; set; }
		public string CustomValue { get; set; }
		public string Description { get; set; }
	}
}
