namespace Belnolia.Plugins
{
  using System.Collections.Generic;
  using Newtonsoft.Json;


  /// <summary>
  /// The service's answer for the tokens owned by this solution.
  /// </summary>
  internal class TokensResponse
  {
    /// <summary>
    /// Stays null when the answer has no "tokens" entry.
    /// </summary>
    [JsonProperty( "tokens" )]
    public List<ReadToken> Tokens { get; set; }
  }


  /// <summary>
  /// One read token as the database stores it.
  /// </summary>
  internal class ReadToken
  {
    [JsonProperty( "id" )]
    public string Id { get; set; }

    [JsonProperty( "description" )]
    public string Description { get; set; }

    [JsonProperty( "status" )]
    public string Status { get; set; }

    // The generated secret.
    [JsonProperty( "token" )]
    public string Token { get; set; }

    [JsonProperty( "buckets" )]
    public string[] Buckets { get; set; }

    public string BucketList
    {
      // A null Buckets shows as empty text. Buckets "a" and "b" show as "a, b".
      get { return Buckets != null ? string.Join( ", ", Buckets ) : string.Empty; }
    }
  }
}
