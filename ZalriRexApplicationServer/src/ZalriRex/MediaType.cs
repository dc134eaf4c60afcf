using System;

namespace ZalriRex
{
	/// <summary>
	/// The media of a contact or of an agent's availability. Flags: an agent can be available for
	/// several media at once. Names used by the different parts for the same media share one value.
	/// </summary>
	[Flags]
	public enum MediaType
	{
		None = 0,
		Voice = 0x1,
		Phone = Voice,
		Phonecall = Voice,
		Email = 0x2,
		EMail = Email,
		Mail = Email,
		Chat = 0x4,
		ChatService = Chat,
		CallBack = 0x8,
		Virtual = 0x10,
		All = Voice | Email | Chat | CallBack | Virtual,
		NoDefine = 0x100,
		Undefined = NoDefine,
	}

	/// <summary>How a user was authenticated.</summary>
	public enum AuthenticationMode
	{
		None,
		Bearer,
	}
}
