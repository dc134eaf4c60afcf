namespace Belnolia.Plugins
{
  using System.Collections.Generic;
  using System.ComponentModel;
  using Newtonsoft.Json;

  /// <summary>
  /// One measurement with the fields it emits.
  /// </summary>
  internal class MeasurementFields : INotifyPropertyChanged
  {
    public event PropertyChangedEventHandler PropertyChanged;

    [JsonProperty( "measurement" )]
    public string Measurement { get; set; }

    [JsonProperty( "fields" )]
    public List<FieldSettings> Fields { get; set; }

    #region Display (not serialized)

    [JsonIgnore]
    public string Title { get { return Measurement ?? string.Empty; } }

    [JsonIgnore]
    public string Summary
    {
      get
      {
        // Counts only the switches that are on. HistorySeries is zero for a field with history
        // off, so two fields with history on and HistoryNames of 3 and 1 give 4 series.
        var realtime_on = 0;
        var history_on = 0;
        var series = 0;

        if ( Fields != null )
          foreach ( var field in Fields )
          {
            if ( field.Realtime ) realtime_on++;
            if ( field.History ) history_on++;
            series += field.HistorySeries;
          }

        return string.Format( BucketSettings.Translate( "{0} in realtime, {1} in history — {2} history series per entity, in each history bucket" ), realtime_on, history_on, series );
      }
    }

    // The summary is computed, and nothing it depends on is a property of this
    // class, so it would never catch up.
    public void Watch()
    {
      // Each call adds one more handler per field, so call it once per list. Fields added later,
      // or a replaced list, are not watched.
      if ( Fields == null ) return;

      foreach ( var field in Fields )
        field.PropertyChanged += ( object sender, PropertyChangedEventArgs e ) => Raise( "Summary" );
    }

    private void Raise( string name )
    {
      if ( PropertyChanged != null )
        PropertyChanged( this, new PropertyChangedEventArgs( name ) );
    }

    #endregion


    /// <summary>
    /// Turn one column on or off for the whole measurement.
    /// </summary>
    public void SetAll( bool realtime, bool history )
    {
      if ( Fields == null ) return;

      foreach ( var field in Fields )
      {
        // Switching a whole column on leaves off any field the plugin cannot emit that way, so
        // SetAll(true, true) never turns on a field whose CanRealtime or CanHistory is false.
        field.Realtime = realtime && field.CanRealtime;
        field.History = history && field.CanHistory;
      }
    }


    /// <summary>
    /// Put the measurement back the way the plugin emits it.
    /// </summary>
    public void SetDefaults()
    {
      if ( Fields == null ) return;

      foreach ( var field in Fields )
      {
        // The defaults are applied as they stand, without checking CanRealtime or CanHistory.
        field.Realtime = field.DefaultRealtime;
        field.History = field.DefaultHistory;
      }
    }
  }


  /// <summary>
  /// One field of a measurement, with what the plugin can emit, what it emits by default and what
  /// is chosen here.
  /// </summary>
  internal class FieldSettings : INotifyPropertyChanged
  {
    public event PropertyChangedEventHandler PropertyChanged;

    private bool m_Realtime;
    private bool m_History;

    private void Raise( params string[] names )
    {
      if ( PropertyChanged == null ) return;
      foreach ( var name in names )
        PropertyChanged( this, new PropertyChangedEventArgs( name ) );
    }

    // What it is.
    [JsonProperty( "measurement" )]
    public string Measurement { get; set; }

    [JsonProperty( "name" )]
    public string Name { get; set; }

    [JsonProperty( "group" )]
    public string Group { get; set; }

    [JsonProperty( "type" )]
    public string Type { get; set; }

    // How it is kept, which decides what history keeps of it.
    [JsonProperty( "treatment" )]
    public string Treatment { get; set; }

    // Whether the plugin emits it at all. A column the plugin does not emit
    // cannot be switched on from here, so the editor knows the difference.
    [JsonProperty( "canRealtime" )]
    public bool CanRealtime { get; set; }

    [JsonProperty( "canHistory" )]
    public bool CanHistory { get; set; }

    [JsonProperty( "defaultRealtime" )]
    public bool DefaultRealtime { get; set; }

    [JsonProperty( "defaultHistory" )]
    public bool DefaultHistory { get; set; }

    // Where it is kept.
    [JsonProperty( "realtime" )]
    public bool Realtime
    {
      get { return m_Realtime; }
      set
      {
        m_Realtime = value;
        // IsChanged is derived from Realtime, so it is raised with it.
        Raise( "Realtime", "IsChanged" );
      }
    }

    [JsonProperty( "history" )]
    public bool History
    {
      get { return m_History; }
      set
      {
        m_History = value;
        // HistorySeries depends on History as well, and MeasurementFields.Watch recomputes its
        // Summary on any of these.
        Raise( "History", "IsChanged", "HistorySeries" );
      }
    }


    // How many field names the plugin may emit for this one. It multiplies
    // every history bucket.
    [JsonProperty( "historyNames" )]
    public int HistoryNames { get; set; }

    #region Display (not serialized)

    // The consequence of switching history on: once for it in each history
    // bucket. Nothing when this column is not kept in history.
    [JsonIgnore]
    public int HistorySeries { get { return History ? HistoryNames : 0; } }

    // Whether anything differs from what the plugin emits.
    [JsonIgnore]
    public bool IsChanged
    {
      // Compared against the defaults, so SetDefaults always brings this back to false.
      get { return Realtime != DefaultRealtime || History != DefaultHistory; }
    }

    [JsonIgnore]
    public string HistoryCost
    {
      get
      {
        // A field the plugin cannot keep in history shows a dash instead of a cost.
        if ( !CanHistory ) return "—";

        string kept;
        switch ( Treatment )
        {
        case "aggregated": kept = "Last, Min, Max, Average"; break;
        case "cumulative": kept = "Last, Delta"; break;
        case "flag": kept = "Last, SecondsDelta"; break;
        // Any other or null Treatment keeps only Last. For example, "cumulative" with HistoryNames
        // 2 shows "2 (Last, Delta)".
        default: kept = "Last"; break;
        }

        return string.Format( "{0} ({1})", HistoryNames, kept );
      }
    }

    // What the table tracks as changed for the row.
    [JsonIgnore]
    public string Signature
    {
      // For a field "f" in measurement "m" with realtime on and history off, this is "m.f:10".
      get { return Measurement + "." + Name + ":" + ( Realtime ? "1" : "0" ) + ( History ? "1" : "0" ); }
    }

    #endregion


    /// <summary>
    /// Only identity and the two switches are sent. Capabilities, defaults and HistoryNames are
    /// not.
    /// </summary>
    public object ToPayload()
    {
      return new
      {
        measurement = Measurement,
        name = Name,
        realtime = Realtime,
        history = History
      };
    }
  }
}
