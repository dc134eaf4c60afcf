/*
 * Holds client-side state for one login: the data of a recording event for a contact, the
 * observable list of contacts with the identifier of the active one, and the agent's last state
 * with its availability per medium. ContactsList and ClientState each keep a link object.
 * ContactsList pushes changes of the active contact to that link through SetActiveContact. Both
 * classes raise every CollectionChanged and PropertyChanged notification through the link's Invoke
 * rather than calling handlers directly. ClientState's values change only in SetLastAgentState and
 * TimerCallbackHandler, which notify only for a value that differs from the stored one.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Threading;

namespace Belnolia.Client
{
	/// <summary>
	/// Value type that bundles one recording event for a contact; each copy handed to a handler
	/// carries its own field values, though Link still refers to the same link object.
	/// </summary>
	public struct ContactRecordingEventArgs
	{
		/// <summary>
		/// Link that returned the event.
		/// </summary>
		public HttpLink     Link;
        public EventCodes   EventCode;
		/// <summary>
		/// Identifier of related contact.
		/// </summary>
		public string       ContactId;
		/// <summary>
		/// Is contact being recorded?
		/// </summary>
		public bool         RecordingActive;
		/// <summary>
		/// Recording has been suspended for this contact.
		/// </summary>
		public bool         RecordingSuspended;
        /// <summary>
        /// Recording has been forbidden for this contact
        /// </summary>
        public bool         RecordingForbidden;
		/// <summary>
		/// Current recording file name, if required by RecordingActive flag.
		/// </summary>
		public string       RecordingFileName;
		/// <summary>
		/// Current counter for number of recorded bytes, if required by RecordingActive flag.
		/// </summary>
		public int          RecordingCounter;

		/// <summary>
		/// Only code in the same assembly can build these arguments; each field is copied straight
		/// from its parameter with no checks, so a null identifier or a zero counter passes through
		/// as given.
		/// </summary>
		internal ContactRecordingEventArgs(HttpLink link, EventCodes eventCode, string contactId, bool recordingActive, bool recordingSuspended, bool recordingForbidden, string recordingFileName, int recordingCounter)
		{
			this.Link = link; 
            this.EventCode = eventCode;
			this.ContactId = contactId; 
			this.RecordingActive = recordingActive; 
			this.RecordingSuspended = recordingSuspended; 
            this.RecordingForbidden = recordingForbidden;
			this.RecordingFileName = recordingFileName; 
			this.RecordingCounter = recordingCounter; 
		}
	}

    /// <summary>
    /// Collection of ContactInfo, forming the contacts that are associated with a single user login.
    /// </summary>
    public class ContactsList : IList<ContactInfo>, INotifyCollectionChanged, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Link that is told of every active-contact change and whose Invoke carries every
        /// notification this list raises.
        /// </summary>
        private HttpLink m_Link;
        /// <summary>
        /// Starts as null; the setters and ForceActiveContact store an empty string in place of
        /// null, so after the first assignment it is never null.
        /// </summary>
        private string m_ActiveContactId;
        private List<ContactInfo> m_List = new List<ContactInfo>();

        private ContactsList()
        {
        }

        internal ContactsList(HttpLink link)
        {
            m_Link = link;
        }

        /// <summary>
        /// Returns a contact by its identifier, null if contact is not present.
        /// </summary>
        public ContactInfo this[string id]
        {
            // Waits up to 5000 milliseconds for the lock on this list, then walks it by position
            // comparing Id with == and returns the first match; the finally releases the lock also
            // on that early return. If the lock is not obtained in time, the getter returns null,
            // the same result as for an unknown id, and calls the diagnostic helper first only
            // when a debugger is attached.
            get
            {
                if (System.Threading.Monitor.TryEnter(this, 5000))
                {
                    try
                    {
                        for (int i = 0; i < this.Count; i++)
                        {
                            if (this[i].Id == id)
                            {
                                return this[i];
                            }
                        }
                    }
                    finally
                    {
                        System.Threading.Monitor.Exit(this);
                    }
                }
                else
                {
                    if (System.Diagnostics.Debugger.IsAttached)
                        ZalriRex.DiagnosticHelpers.DebugIfPossible();
                }
                return null;
            }
        }

        /// <summary>
        /// Gets or sets identifier of current active contact, can be null or not refer to valid contact.
        /// </summary>
        public string ActiveContactId
        {
            get
            {
                return this.m_ActiveContactId;
            }
            // Null is turned into an empty string before the comparison, so the link and the
            // notifications fire only on a real change. Example: the field starts null, so a first
            // assignment of null stores "" and still notifies; a second null compares "" with ""
            // and does nothing. Both names are announced because ActiveContact is resolved from
            // this identifier.
            set
            {
                string value2 = string.Empty;
                if (value != null)
                {
                    value2 = value;
                }

                if (this.m_ActiveContactId != value2)
                {
                    this.m_ActiveContactId = value2;
                    this.m_Link.SetActiveContact(this.m_ActiveContactId);

                    this.OnPropertyChanged(new PropertyChangedEventArgs("ActiveContactId"));
                    this.OnPropertyChanged(new PropertyChangedEventArgs("ActiveContact"));
                }
            }
        }

        /// <summary>
        /// Gets or sets the currently active contact, null if no contact is active or if currently active contact is not part of this collection.
        /// </summary>
        public ContactInfo ActiveContact
        {
            // Resolves the stored identifier by a linear search under lock(this); returns null
            // when no contact has that Id, which covers the empty string stored when nothing is
            // selected.
            get
            {
                lock (this)
                {
                    for (int i = 0; i < this.Count; i++)
                    {
                        if (this[i].Id == this.m_ActiveContactId)
                        {
                            return this[i];
                        }
                    }
                }

                return null;
            }
            // Stores only the contact's Id, not the object, so if that contact is later removed
            // from the list the getter returns null; a null value clears the identifier to an
            // empty string. Same change check and notifications as the ActiveContactId setter.
            set
            {
                string value2 = string.Empty;
                if (value != null)
                {
                    value2 = value.Id;
                }

                if (this.m_ActiveContactId != value2)
                {
                    this.m_ActiveContactId = value2;
                    this.m_Link.SetActiveContact(this.m_ActiveContactId);

                    this.OnPropertyChanged(new PropertyChangedEventArgs("ActiveContactId"));
                    this.OnPropertyChanged(new PropertyChangedEventArgs("ActiveContact"));
                }
            }
        }

        /// <summary>
        /// Unlike the two setters this skips the equality check, so passing the contact that is
        /// already active still sends it to the link again and raises both notifications.
        /// </summary>
        public void ForceActiveContact(ContactInfo contact)
        {
            string value2 = string.Empty;
            if (contact!=null)
            {
                value2 = contact.Id;
            }

            this.m_ActiveContactId = value2;
            this.m_Link.SetActiveContact(this.m_ActiveContactId);

            this.OnPropertyChanged(new PropertyChangedEventArgs("ActiveContactId"));
            this.OnPropertyChanged(new PropertyChangedEventArgs("ActiveContact"));
        }

        #region IList<ContactInfo> Members

        public int IndexOf(ContactInfo item)
        {
            return m_List.IndexOf(item);
        }

        /// <summary>
        /// The Add event carries the item but no index, so listeners learn what arrived but not
        /// where; Count is announced after every insertion.
        /// </summary>
        public void Insert(int index, ContactInfo item)
        {
            m_List.Insert(index, item);

            this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item));
            this.OnPropertyChanged(new PropertyChangedEventArgs("Count"));
        }

        public void RemoveAt(int index)
        {
            // The item is read before removal so the Remove event can carry it; an index out of
            // range throws here, before anything changes.
            var item = m_List[index];
            m_List.RemoveAt(index);

            this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, item));
            this.OnPropertyChanged(new PropertyChangedEventArgs("Count"));
        }

        public ContactInfo this[int index]
        {
            get
            {
                return m_List[index];
            }
            // Replacing an element by index is not supported and always throws.
            set
            {
                throw new NotSupportedException();
            }
        }

        #endregion

        #region ICollection<ContactInfo> Members

        public void Add(ContactInfo item)
        {
            m_List.Add(item);

            this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item));
            this.OnPropertyChanged(new PropertyChangedEventArgs("Count"));
        }

        /// <summary>
        /// Reset and Count are raised only when there was something to clear, so clearing an empty
        /// list raises nothing.
        /// </summary>
        public void Clear()
        {
            if (m_List.Count > 0)
            {
                m_List.Clear();

                this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                this.OnPropertyChanged(new PropertyChangedEventArgs("Count"));
            }
        }

        public bool Contains(ContactInfo item)
        {
            return m_List.Contains(item);
        }

        public void CopyTo(ContactInfo[] array, int arrayIndex)
        {
            m_List.CopyTo(array, arrayIndex);
        }

        public int Count
        {
            get
            {
                return m_List.Count;
            }
        }

        public bool IsReadOnly
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Notifies only when an item was actually removed; List.Remove uses the item's Equals and
        /// removes just the first match.
        /// </summary>
        public bool Remove(ContactInfo item)
        {
            bool bRemoved = m_List.Remove(item);

            if (bRemoved)
            {
                this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, item));
                this.OnPropertyChanged(new PropertyChangedEventArgs("Count"));
            }

            return bRemoved;
        }

        #endregion

        #region IEnumerable<ContactInfo> Members

        /// <summary>
        /// Returns the inner list's enumerator; adding or removing an item while enumerating makes
        /// the next MoveNext throw InvalidOperationException.
        /// </summary>
        public IEnumerator<ContactInfo> GetEnumerator()
        {
            return m_List.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return m_List.GetEnumerator();
        }

        #endregion

        /// <summary>
        /// With no subscribers nothing reaches the link; otherwise the delegate, the sender and the
        /// arguments go to the link's Invoke, which decides how the handlers are called.
        /// </summary>
        protected void OnCollectionChanged(NotifyCollectionChangedEventArgs args)
        {
            if (this.CollectionChanged != null)
            {
                m_Link.Invoke(this.CollectionChanged, this, args);
            }
        }

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        protected void OnPropertyChanged(PropertyChangedEventArgs args)
        {
            if (this.PropertyChanged != null)
            {
                m_Link.Invoke(this.PropertyChanged, this, args);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    internal delegate void SetActiveContactDelegate(string contactId);

    /// <summary>
    /// Represents a state with regards to agent activity and attitude to work.
    /// </summary>
    public class ClientState : INotifyPropertyChanged
    {
        private HttpLink    m_Link;
        // Each medium counts as not available until the agent is made available on it.
        private ClientMediaState m_VoiceState = new ClientMediaState(false);
        private ClientMediaState m_MailState = new ClientMediaState(false);
        private ClientMediaState m_ChatState = new ClientMediaState(false);
        private string      m_LastAgentState = "";
        /// <summary>
        /// Starts at construction time, so elapsed time counts from when this object was created
        /// until SetLastAgentState supplies a start time.
        /// </summary>
        private DateTime    m_LastAgentStateChange = DateTime.Now;
        /// <summary>
        /// Stays empty until the first TimerCallbackHandler call formats the elapsed time.
        /// </summary>
        private string m_LastAgentStateElapsed = "";
        private AgentsStateCode m_LastAgentStateCode;
        private string m_LastPauseCodeId = "";
        private string      m_LastPauseDescription;
        private System.Threading.SendOrPostCallback m_SendOrPostPropertyChanged;

        /// <summary>
        /// Compares each argument with its stored value and raises one notification per changed
        /// value, in the order code, description, start time, pause code, pause description. A new
        /// start time also announces LastAgentStateElapsed, although the stored elapsed text is
        /// recomputed only by the next TimerCallbackHandler call.
        /// </summary>
        public void SetLastAgentState(AgentsStateCode state, string description, DateTime startTime, string pauseCodeId, string pauseDescription)
        {
            if (m_LastAgentStateCode != state)
            {
                m_LastAgentStateCode = state;
                this.OnPropertyChanged(new PropertyChangedEventArgs("LastAgentStateCode"));
            }
            if (m_LastAgentState != description)
            {
                m_LastAgentState = description;
                this.OnPropertyChanged(new PropertyChangedEventArgs("LastAgentState"));
            }
            if (m_LastAgentStateChange != startTime)
            {
                m_LastAgentStateChange = startTime;
                this.OnPropertyChanged(new PropertyChangedEventArgs("LastAgentStateChange"));
                this.OnPropertyChanged(new PropertyChangedEventArgs("LastAgentStateElapsed"));
            }
            if (pauseCodeId != m_LastPauseCodeId)
            {
                m_LastPauseCodeId = pauseCodeId;
                this.OnPropertyChanged(new PropertyChangedEventArgs("LastAgentPauseCode"));
            }
            if (pauseDescription != m_LastPauseDescription)
            {
                m_LastPauseDescription = pauseDescription;
                this.OnPropertyChanged(new PropertyChangedEventArgs("LastAgentPauseDescription"));
            }
        }

        /// <summary>
        /// Matches the TimerCallback signature and ignores state. Formats now minus the start time
        /// as hh:mm:ss; example: a start 1 h 2 min 3.7 s ago gives "01:02:03". The hh specifier
        /// shows only the hours part of the TimeSpan, so 25 hours reads "01:00:00". A notification
        /// is raised only when the text changes, so several calls within one second give one
        /// notification.
        /// </summary>
        internal void TimerCallbackHandler(object state)
        {
            string elapsed = (DateTime.Now - m_LastAgentStateChange).ToString(@"hh\:mm\:ss");

            if (m_LastAgentStateElapsed != elapsed)
            {
                m_LastAgentStateElapsed = elapsed;
                this.OnPropertyChanged(new PropertyChangedEventArgs("LastAgentStateElapsed"));
            }
        }

        public String LastAgentState { get { return m_LastAgentState; } }
        public AgentsStateCode LastAgentStateCode { get { return m_LastAgentStateCode; } }
        public String LastAgentPauseCode { get { return m_LastPauseCodeId; } }
        public String LastAgentPauseDescription { get { return m_LastPauseDescription; } }
        public DateTime LastAgentStateChange { get { return m_LastAgentStateChange; } }
        public String LastAgentStateElapsed { get { return m_LastAgentStateElapsed; } }

        private ClientState()
        {
        }

        internal ClientState(HttpLink link)
        {
            m_Link = link;
        }

        /// <summary>
        /// Returns the combined state of a collection of particular media types, 
        /// available only if all of them are available.
        /// </summary>
        public ClientMediaState this[ZalriRex.MediaType mediaType]
        {
            // Starts from an available state and ANDs in the state of each medium whose flag is
            // set in mediaType. Example: Voice|Chat with voice available and chat not gives
            // Available false. A mediaType with none of the three flags gives Available true, and
            // each call returns a new object.
            get
            {
                ClientMediaState state = new ClientMediaState(true);

                if ((mediaType & ZalriRex.MediaType.Voice) != 0)
                {
                    if (state == null)
                    {
                        state = new ClientMediaState(m_VoiceState);
                    }
                    else
                    {
                        state &= m_VoiceState;
                    }
                }

                if ((mediaType & ZalriRex.MediaType.Mail) != 0)
                {
                    if (state == null)
                    {
                        state = new ClientMediaState(m_MailState);
                    }
                    else
                    {
                        state &= m_MailState;
                    }
                }

                if ((mediaType & ZalriRex.MediaType.Chat) != 0)
                {
                    if (state == null)
                    {
                        state = new ClientMediaState(m_ChatState);
                    }
                    else
                    {
                        state &= m_ChatState;
                    }
                }

                return state;
            }
        }

        #region INotifyPropertyChanged Members

        protected void OnPropertyChanged(PropertyChangedEventArgs args)
        {
            if (this.PropertyChanged != null)
            {
                m_Link.Invoke(this.PropertyChanged, this, args);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        /// <summary>
        /// Immutable availability flag; both operators return new instances and leave their
        /// operands unchanged, and a null operand makes them throw NullReferenceException.
        /// </summary>
        public class ClientMediaState
        {
            private bool m_Available;

            public static ClientMediaState operator &(ClientMediaState x, ClientMediaState y)
            {
                return new ClientMediaState(x.m_Available && y.m_Available);
            }

            public static ClientMediaState operator |(ClientMediaState x, ClientMediaState y)
            {
                return new ClientMediaState(x.m_Available || y.m_Available);
            }

            internal ClientMediaState(bool available)
            {
                m_Available = available;
            }
            internal ClientMediaState(ClientMediaState mediaState)
            {
                m_Available = mediaState.m_Available;
            }

            public bool Available { get { return m_Available; } }
        }
    }
}
