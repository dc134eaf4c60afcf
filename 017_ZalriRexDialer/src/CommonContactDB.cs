using System;

namespace ZalriRex.Dialer {
public enum DestinationFieldMeaning: int {
    Destination,	   // destination (such as email, phone number ...)
	DestinationType,   // destination type (email, phone number ...)
	DestinationRole,   // destination role (cell, work, home...)
	DestinationCost,   // destination cost
	DestinationMedia   // destination media (voice, fax, email, chat, ...)
};


public abstract class BaseDBContactsDataSource9: ZalriRex.Dialer.BaseDBContactsDataSource8, ZalriRex.Dialer.IContactsDataSource12
	{
		public void LockContacts( string[] ids )
		{
			// Serialises callers on this instance, since they all share one command and its
			// connection.
			lock( this )
			{
				try
				{
					//---------------  Lock selected records
					OpenConnection( m_LockCommand );
					PrepareLock(ids );
					m_LockCommand.ExecuteNonQuery();
				}
				catch( Exception ex )
				{
					// Errors are only logged, not rethrown, so a caller cannot tell whether the
					// records were locked.
					Monitoring.Log ( 
						$"While executing {m_LockCommand.CommandText}: {ex}", m_ContextTrace,
						ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Exception );
					
				}
				finally
				{
				    // Closing is in its own try with an empty catch so a failure to close can
				    // never escape the finally block and replace the logged error or the normal
				    // return.
				    try { m_LockCommand.Connection.Close(); }catch {}
				}
			}
		}

	}	// class
}	// namespace
