namespace Belnolia.Api.Models
{
    /// <summary>The body of an answer that refuses a request: what was wrong.</summary>
    public class ErrorModel
    {
        public string Message { get; set; }
    }

    /// <summary>
    /// A request made in the name of a party: the item and the party's signature, which the API
    /// handed out when the party was added.
    /// </summary>
    public class SignedItem<T>
    {
        public T Item { get; set; }
        public string Signature { get; set; }
    }
}
