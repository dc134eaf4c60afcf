using System.Collections.Generic;

namespace Belnolia.Api.Models
{
    /// <summary>A list as the API answers it.</summary>
    public class List<T> : System.Collections.Generic.List<T>
    {
        public List()
        {
        }

        public List(IEnumerable<T> items) : base(items)
        {
        }
    }
}
