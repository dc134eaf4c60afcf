using System;
using System.Collections.Generic;

namespace ZalriRex
{
	/// <summary>What a destination is to the black-list check.</summary>
	public enum FieldMeanings
	{
		HomePhone,
		Cellular,
		SMS,
		Fax,
	}
}

namespace ZalriRex.ApplicationServer
{
	/// <summary>Checks a destination against a black list: above 0, the destination may not be dialed.</summary>
	public partial interface IBlackListProvider
	{
		int CheckNumber(string destination, FieldMeanings numberType, object category, ZalriRex.Admin.DialingMode dialMode, IList<Tuple<FieldMeanings, object>> meaningfulFields);
	}

	/// <summary>Gives the black-list provider of a name; a domain object.</summary>
	public partial interface IBlackListFactory
	{
		IBlackListProvider GetBlackListProvider(string name);
	}

	public static partial class ApplicationServerSettings
	{
		/// <summary>The domain key of the IBlackListFactory.</summary>
		public const string BlackListFactory = "BlackListFactory";
	}
}
