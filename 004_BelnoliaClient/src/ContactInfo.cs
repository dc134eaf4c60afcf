namespace Belnolia.Client
{
    /// <summary>
    /// A contact (call, mail, chat) handled by the signed-on agent.
    /// </summary>
    public class ContactInfo
    {
        public ContactInfo(string id)
        {
            Id = id;
        }

        public string Id { get; private set; }
    }
}
