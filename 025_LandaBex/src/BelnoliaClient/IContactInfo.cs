namespace BelnoliaClient
{
	/// <summary>The contact that a screen recorder records.</summary>
	public interface IContactInfo
	{
	}
}
