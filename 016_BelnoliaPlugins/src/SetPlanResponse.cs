namespace Belnolia.Plugins
{
  using System.Collections.Generic;
  using Newtonsoft.Json;


  /// <summary>
  /// The server's answer to a plan that was sent to it.
  /// </summary>
  internal class SetPlanResponse
  {
    /// <summary>
    /// A list missing from the answer stays null, so check it before enumerating.
    /// </summary>
    [JsonProperty( "applied" )]
    public List<string> Applied { get; set; }

    [JsonProperty( "retired" )]
    public List<string> Retired { get; set; }

    [JsonProperty( "reload" )]
    public string Reload { get; set; }
  }
}
