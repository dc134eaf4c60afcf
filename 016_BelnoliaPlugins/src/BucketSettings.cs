/*
 * Holds one bucket's settings as Json.NET reads and writes them, and raises change notifications
 * so bound views and the derived display properties stay current. Setting PeriodSeconds may clear
 * RefreshSeconds and rebuilds the refresh list, so period and refresh stay consistent. Signature
 * gives a fixed text for change tracking, and ToPayload builds the object sent back.
 * DurationChoice supplies the scales for the ComboBoxes: each is built on first use and cached in
 * static fields, and refresh choices are interned so a rebuilt list reuses the same instances.
 */
namespace Belnolia.Plugins
{
  using System;
  using System.Collections.Generic;
  using System.Collections.ObjectModel;
  using System.ComponentModel;
  using System.Globalization;
  using System.Linq;
  using Newtonsoft.Json;

  /// <summary>
  /// One bucket as the database holds it.
  /// </summary>
  internal class BucketSettings : INotifyPropertyChanged
  {
    public event PropertyChangedEventHandler PropertyChanged;

    private string m_Name;
    private bool m_Enabled;
    private string m_Description;
    private long m_RetentionSeconds;
    private int m_PeriodSeconds;
    private int m_RefreshSeconds;
    private int m_CoalesceMs;
    private int m_HeartbeatSeconds;

    /// <summary>
    /// Fires one event per name, in the order given, and does nothing when no one has subscribed.
    /// Derived properties such as Summary have no setters, so they are named here next to the
    /// fields they are computed from.
    /// </summary>
    private void Raise( params string[] names )
    {
      if ( PropertyChanged == null ) return;
      foreach ( var name in names )
        PropertyChanged( this, new PropertyChangedEventArgs( name ) );
    }

    // Round-tripped so the server can recognise the row it asked to be saved.
    [JsonProperty( "id" )]
    public string Id { get; set; }

    [JsonProperty( "role" )]
    public string Role { get; set; }

    [JsonProperty( "existsOnServer" )]
    public bool ExistsOnServer { get; set; }

    [JsonProperty( "serverRetentionSeconds" )]
    public long ServerRetentionSeconds { get; set; }

    [JsonProperty( "name" )]
    public string Name
    {
      get { return m_Name; }
      set { m_Name = value; Raise( "Name", "Summary" ); }
    }

    [JsonProperty( "enabled" )]
    public bool Enabled
    {
      get { return m_Enabled; }
      set { m_Enabled = value; Raise( "Enabled", "Summary" ); }
    }

    [JsonProperty( "description" )]
    public string Description
    {
      get { return m_Description; }
      set { m_Description = value; Raise( "Description" ); }
    }

    [JsonProperty( "retentionSeconds" )]
    public long RetentionSeconds
    {
      get { return m_RetentionSeconds; }
      set
      {
        m_RetentionSeconds = value;
        // Every property whose getter reads RetentionSeconds is notified, including the server
        // note that compares it with ServerRetentionSeconds.
        Raise( "RetentionSeconds", "Summary", "RetentionChoice", "RetentionDiverges", "ServerRetentionText", "HasServerNote" );
      }
    }

    [JsonProperty( "shardSeconds" )]
    public long ShardSeconds { get; set; }

    [JsonProperty( "periodSeconds" )]
    public int PeriodSeconds
    {
      get { return m_PeriodSeconds; }
      set
      {
        m_PeriodSeconds = value;

        // A refresh that no longer divides the period has no choice that
        // still fits, so it goes back to "only completed periods".
        if ( ( m_RefreshSeconds > 0 ) && ( ( m_PeriodSeconds <= 0 ) || ( ( m_PeriodSeconds % m_RefreshSeconds ) != 0 ) ) )
          m_RefreshSeconds = 0;

        // Runs after the refresh has been corrected and before the events are raised, so a
        // RefreshChoice lookup triggered by those events searches the new list. For example,
        // period 60 with refresh 15 changed to period 40 gives 40 % 15 = 10, so refresh becomes 0.
        RebuildRefreshChoices();

        Raise( "PeriodSeconds", "Summary", "PeriodChoice" );
        // The refresh may have been changed through the field above, which skips its setter, so
        // its notifications are raised here.
        Raise( "RefreshSeconds", "RefreshChoice" );
      }
    }

    [JsonProperty( "refreshSeconds" )]
    public int RefreshSeconds
    {
      get { return m_RefreshSeconds; }
      set { m_RefreshSeconds = value; Raise( "RefreshSeconds", "Summary", "RefreshChoice" ); }
    }

    [JsonProperty( "coalesceMs" )]
    public int CoalesceMs
    {
      get { return m_CoalesceMs; }
      set { m_CoalesceMs = value; Raise( "CoalesceMs", "Summary" ); }
    }

    [JsonProperty( "heartbeatSeconds" )]
    public int HeartbeatSeconds
    {
      get { return m_HeartbeatSeconds; }
      set { m_HeartbeatSeconds = value; Raise( "HeartbeatSeconds", "Summary", "HeartbeatChoice" ); }
    }


    #region Display helpers (not serialized)

    [JsonIgnore]
    public bool IsHistory { get { return string.Equals( Role, "history", StringComparison.OrdinalIgnoreCase ); } }

    [JsonIgnore]
    public bool IsRealtime { get { return string.Equals( Role, "realtime", StringComparison.OrdinalIgnoreCase ); } }

    [JsonIgnore]
    public bool CanBeDisabled { get { return IsHistory; } }

    // One short line of what this bucket costs and for how long, so the list
    // can be scanned without opening each row.
    [JsonIgnore]
    public string Summary
    {
      get
      {
        // For example, period 60, refresh 0 and retention 604800 give "1 min / completed periods
        // only / 7 d", in translated form.
        if ( IsHistory )
          return string.Format( "{0} / {1} / {2}", Duration( PeriodSeconds ), RefreshSeconds == 0 ? Translate( "completed periods only" ) : Duration( RefreshSeconds ), Duration( RetentionSeconds ) );
        if ( IsRealtime )
          return string.Format( "{0} ms / {1} / {2}", CoalesceMs, Duration( HeartbeatSeconds ), Duration( RetentionSeconds ) );
        // A role that is neither history nor realtime shows only its retention.
        return Duration( RetentionSeconds );
      }
    }

    [JsonIgnore]
    public bool RetentionDiverges
    {
      // A negative server retention counts as unknown and never diverges; zero is a real value and
      // is shown as infinite.
      get { return ( ExistsOnServer && ( ServerRetentionSeconds >= 0 ) ) && ( ServerRetentionSeconds != RetentionSeconds ); }
    }

    [JsonIgnore]
    public bool HasServerNote { get { return !string.IsNullOrEmpty( ServerRetentionText ); } }

    [JsonIgnore]
    public bool HasProblem { get { return !string.IsNullOrEmpty( Problem ); } }

    [JsonIgnore]
    public string ServerRetentionText
    {
      get
      {
        // A missing bucket takes precedence over a divergence note, because there is nothing on
        // the server to compare with.
        if ( !ExistsOnServer )
          return Translate( "This bucket does not exist on the server. Nothing is written to it, and this plugin cannot create it — run the provisioning collection." );
        if ( !RetentionDiverges )
          return string.Empty;
        return string.Format( Translate( "The server currently enforces {0}. Applying will change it." ), Duration( ServerRetentionSeconds ) );
      }
    }

    [JsonProperty( "problem" )]
    public string Problem { get; set; }
    [JsonIgnore]
    public IEnumerable<DurationChoice> RetentionChoices { get { return DurationChoice.Retentions; } }
    [JsonIgnore]
    public IEnumerable<DurationChoice> PeriodChoices { get { return DurationChoice.Periods; } }

    private readonly ObservableCollection<DurationChoice> m_RefreshChoices = new ObservableCollection<DurationChoice>();

    [JsonIgnore]
    public IEnumerable<DurationChoice> RefreshChoices
    {
      get { return m_RefreshChoices; }
    }

    /// <summary>
    /// Builds 0 plus every divisor of the period in ascending order, then edits the existing
    /// collection in place instead of replacing it. Stale items are removed from the end so the
    /// indexes still to be checked stay valid, and missing ones are inserted at their position.
    /// Contains compares references, which works because Refresh interns each value. For example,
    /// going from period 6 [0,1,2,3,6] to period 4 removes 6 and 3, then inserts 4 at index 3.
    /// </summary>
    private void RebuildRefreshChoices()
    {
      var fresh = new List<DurationChoice>();
      fresh.Add( DurationChoice.Refresh( 0 ) );
      // Tries every value up to the period, so the work grows with it; a period of zero or below
      // leaves only the 0 choice.
      for ( var candidate = 1; candidate <= m_PeriodSeconds; candidate++ )
        if ( m_PeriodSeconds % candidate == 0 )
          fresh.Add( DurationChoice.Refresh( candidate ) );

      for ( var index = m_RefreshChoices.Count - 1; index >= 0; index-- )
        if ( !fresh.Contains( m_RefreshChoices[ index ] ) )
          m_RefreshChoices.RemoveAt( index );

      for ( var index = 0; index < fresh.Count; index++ )
        if ( !m_RefreshChoices.Contains( fresh[ index ] ) )
          m_RefreshChoices.Insert( index < m_RefreshChoices.Count ? index : m_RefreshChoices.Count, fresh[ index ] );
    }

    [JsonIgnore]
    public IEnumerable<DurationChoice> HeartbeatChoices { get { return DurationChoice.Heartbeats; } }

    [JsonIgnore]
    public DurationChoice RetentionChoice
    {
      // Returns null when the stored value is not on the scale, for example 432000 seconds, which
      // is five days.
      get { return Find( DurationChoice.Retentions, RetentionSeconds ); }
      set { if ( value != null ) RetentionSeconds = value.Seconds; }
    }

    [JsonIgnore]
    public DurationChoice PeriodChoice
    {
      get { return Find( DurationChoice.Periods, PeriodSeconds ); }
      // Period choices never exceed 3600, so the cast keeps the value.
      set { if ( value != null ) PeriodSeconds = (int)value.Seconds; }
    }

    // Falls back to the first choice rather than to nothing, so the ComboBox
    // is not shown blank when the stored refresh is not in the list.
    [JsonIgnore]
    public DurationChoice RefreshChoice
    {
      get
      {
        var picked = Find( RefreshChoices, RefreshSeconds );
        if ( picked != null ) return picked;
        // After a rebuild the first item is the 0 choice; before PeriodSeconds has been set once,
        // the list is empty and this returns null.
        foreach ( var first in RefreshChoices ) return first;
        return null;
      }
      set
      {
        if ( value == null )
        {
          // Re-assert rather than storing anything, so the ComboBox shows
          // the stored value again.
          Raise( "RefreshChoice" );
          return;
        }
        RefreshSeconds = (int)value.Seconds;
      }
    }

    [JsonIgnore]
    public DurationChoice HeartbeatChoice
    {
      get { return Find( DurationChoice.Heartbeats, HeartbeatSeconds ); }
      set { if ( value != null ) HeartbeatSeconds = (int)value.Seconds; }
    }

    /// <summary>
    /// Compares seconds exactly and returns the first match, or null when none matches.
    /// </summary>
    private static DurationChoice Find( IEnumerable<DurationChoice> choices, long seconds )
    {
      foreach ( var choice in choices )
        if ( choice.Seconds == seconds )
          return choice;
      return null;
    }

    // What the table tracks as changed. Fixed order, comparable as text.
    [JsonIgnore]
    public string Signature
    {
      get
      {
        // Invariant culture keeps the digits the same in every locale. Id, Role, Problem and the
        // server fields are left out, so they never mark a row as changed.
        return string.Join( "|", new[] {
          Name ?? string.Empty,
          Enabled ? "1" : "0",
          Description ?? string.Empty,
          RetentionSeconds.ToString( CultureInfo.InvariantCulture ),
          ShardSeconds.ToString( CultureInfo.InvariantCulture ),
          PeriodSeconds.ToString( CultureInfo.InvariantCulture ),
          RefreshSeconds.ToString( CultureInfo.InvariantCulture ),
          CoalesceMs.ToString( CultureInfo.InvariantCulture ),
          HeartbeatSeconds.ToString( CultureInfo.InvariantCulture )
        } );
      }
    }
    #endregion


    public object ToPayload()
    {
      // The member names match the JsonProperty names above. ExistsOnServer,
      // ServerRetentionSeconds and Problem are not sent.
      return new
      {
        id = Id,
        name = Name,
        role = Role,
        enabled = Enabled,
        description = Description,
        retentionSeconds = RetentionSeconds,
        shardSeconds = ShardSeconds,
        periodSeconds = PeriodSeconds,
        refreshSeconds = RefreshSeconds,
        coalesceMs = CoalesceMs,
        heartbeatSeconds = HeartbeatSeconds
      };
    }

    // The same context as the editor's, held here so the settings need no WPF class to translate.
    private static readonly TranslationContext TranslationContext = new TranslationContext( "InfluxDBSettings" );

    /// <summary>
    /// Also used by DurationChoice and MeasurementFields for their texts.
    /// </summary>
    internal static string Translate( string text )
    {
      return TranslationContext.Translate( text );
    }

    /// <summary>
    /// Uses the largest unit that divides exactly: 5400 is not whole hours but is whole minutes, so
    /// it becomes "90 min", and 90 becomes "90 s". Zero or below means infinite.
    /// </summary>
    public static string Duration( long seconds )
    {
      if ( seconds <= 0 ) return Translate( "infinite" );
      if ( ( seconds % 86400 ) == 0 ) return string.Format( Translate( "{0} d" ), seconds / 86400 );
      if ( ( seconds % 3600 ) == 0 ) return string.Format( Translate( "{0} h" ), seconds / 3600 );
      if ( ( seconds % 60 ) == 0 ) return string.Format( Translate( "{0} min" ), seconds / 60 );
      return string.Format( Translate( "{0} s" ), seconds );
    }
  }


  /// <summary>
  /// One stop on a scale: the stored seconds and the text the settings page shows.
  /// </summary>
  internal class DurationChoice
  {
    // One instance per refresh value, so a rebuilt list keeps the items the
    // ComboBox already holds.
    private static readonly Dictionary<long, DurationChoice> m_RefreshInterned = new Dictionary<long, DurationChoice>();

    public long Seconds { get; private set; }
    public string Text { get; private set; }

    public DurationChoice( long seconds, string text )
    {
      Seconds = seconds;
      Text = text;
    }

    public static DurationChoice Refresh( long seconds )
    {
      DurationChoice choice;
      // A value is created on first request and then kept for all buckets, so its text is
      // translated once.
      if ( !m_RefreshInterned.TryGetValue( seconds, out choice ) )
      {
        choice = new DurationChoice( seconds, seconds == 0 ? BucketSettings.Translate( "completed periods only" ) : BucketSettings.Duration( seconds ) );
        m_RefreshInterned.Add( seconds, choice );
      }
      return choice;
    }

    private static DurationChoice[] m_Retentions;
    private static DurationChoice[] m_Periods;
    private static DurationChoice[] m_Heartbeats;

    public static DurationChoice[] Retentions
    {
      get
      {
        // The leading 0 shows as "infinite"; the other entries run from one hour to two 365-day
        // years.
        if ( m_Retentions == null )
          m_Retentions = new long[] { 0,
            3600, 6 * 3600, 12 * 3600,
            86400, 2 * 86400, 3 * 86400, 7 * 86400, 14 * 86400,
            30 * 86400, 90 * 86400, 180 * 86400, 365 * 86400, 2 * 365 * 86400 }
            .Select( v => new DurationChoice( v, BucketSettings.Duration( v ) ) ).ToArray();
        return m_Retentions;
      }
    }

    // Every divisor of an hour.
    public static DurationChoice[] Periods
    {
      get
      {
        if ( m_Periods == null )
        {
          var list = new List<DurationChoice>();
          // 3600 has 45 divisors, so the list runs from "1 s" to "1 h", with 60 shown as "1 min".
          for ( var value = 1; value <= 3600; value++ )
            if ( ( 3600 % value ) == 0 )
              list.Add( new DurationChoice( value, BucketSettings.Duration( value ) ) );
          m_Periods = list.ToArray();
        }
        return m_Periods;
      }
    }

    public static DurationChoice[] Heartbeats
    {
      get
      {
        if ( m_Heartbeats == null )
          m_Heartbeats = new long[] { 10, 15, 20, 30, 60, 120, 300, 600 }
            .Select( v => new DurationChoice( v, BucketSettings.Duration( v ) ) ).ToArray();
        return m_Heartbeats;
      }
    }
  }
}
