/*
 * Declares a single method taking a ContactInfo and returning a bool.
 */
using Belnolia.Client;

namespace LandaBex
{
	public interface IContactExtension
	{
		bool NewContact(ContactInfo cInfo);
	}
}
