/*
 * Holds one stored-procedure run record: a key of up to 200 characters, the last run time, an
 * in-use flag and the time the in-use period started, each with column metadata in its attribute.
 */
using System;

namespace ZalriRex.Data.Tables
{
  [DBSerializable( Version = "Build 1" )]
  public class db_Log_RunStoreProc
  {
    /// <summary>
    /// Leaves Id null, both times at DateTime.MinValue and InUse false.
    /// </summary>
    public db_Log_RunStoreProc()
    {

    }

    /// <summary>
    /// Assigns all four values through the properties, with no checks on any of them.
    /// </summary>
    public db_Log_RunStoreProc( string id, DateTime lastRun, bool inUse, DateTime inUseStart )
    {
      Id = id;
      LastRun = lastRun;
      InUse = inUse;
      InUseStart = inUseStart;
    }

    private string m_Id;
    [DBSerializableField( Length = 200, Description = "The id of the store proc for witch the last run date/time has to be stored", Nullable = false )]
    [DBPrimaryKeyField]
    public string Id { get { return m_Id; } set { m_Id = value; } }

    private DateTime m_LastRun;
    [DBSerializableField( Description = "The last run date/time of the store proc" )]
    public DateTime LastRun { get { return m_LastRun; } set { m_LastRun = value; } }

    private bool m_InUse;
    [DBSerializableField( Description = "Is the store proc currently running" )]
    public bool InUse { get { return m_InUse; } set { m_InUse = value; } }

    private DateTime m_InUseStart;
    [DBSerializableField( Description = "The time of the last request to run the store proc" )]
    public DateTime InUseStart { get { return m_InUseStart; } set { m_InUseStart = value; } }
  } 
}
