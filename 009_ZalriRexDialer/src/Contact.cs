/*
 * Models one contact being dialed for an activity: it holds the contact's data, picks which
 * destination to call next, and starts the call through a dialer client, either directly (Dial) or
 * by enqueueing it (EnqueueDial). The constructor takes the media, queue, skills, languages and
 * activity id from the ActivityEngine, and the ActivityEngine is also used for blacklist checks,
 * monitoring logs and dial data during dialing. The Destination getter, HasDestination and the
 * reset methods share the list of destination indexes already used, so each call attempt uses up
 * one destination. Every started attempt appends the destination, dial id and UTC time to three
 * parallel history lists. CompareTo orders contacts by dialing state and dialing start time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalriRex.Admin;

using ZalriRex.ApplicationServer.Cloud;
using ZalriRex.ApplicationServer.Diagnostics;

namespace ZalriRex.Dialer
{
	/// <summary>
	/// This represents a contact for the Dialer.
	/// This may be used to interact with existing available contacts or to results of previous calls.
	/// </summary>
	public class Contact : IComparable<Contact>
	{
		#region Private member variables
		/// <summary>
		/// Indexes into the contact information's destinations that the Destination getter has
		/// already handed out; a read that found no usable destination adds -1, and that entry also
		/// counts toward HasDestination.
		/// </summary>
		private List<int> mDestDialed = new List<int>();
		/// <summary>
		/// These three lists are only appended to together in AddDialedDestination, so they always
		/// have the same length and entries at the same position belong to the same attempt.
		/// </summary>
		private List<string> mDestinationsDialed = new List<string>();
		private List<DateTime> mDialedTimestamps = new List<DateTime>();
		private List<string> mDialIds = new List<string>();
		/// <summary>
		/// Filled only through DialResult, one entry per reported end of a destination.
		/// </summary>
		private List<DialDisconnectionReason> mDestEndReasons = new List<DialDisconnectionReason>();
		private int mCongestionCount;
		private bool mCancelled;
		private string mContactListId;
		private string mDialId;
		private bool mDoNotDispatchDialingFinished = false;
		private string mDialGroup;
		private ContactInformation mContactInformation;
		/// <summary>
		/// The constructor assigns this field directly, so the first write through the State setter
		/// is what records the progress start time.
		/// </summary>
		private DialingState mState;
		private DialerEngine.DialerClient mDialerClient;

		private ZalriRex.MediaType mMedia;
		private ContactDestinationRole mDestinationRole;
		private ContactDestinationType mDestinationType;
		private string mQueueId;
		private string mActionSkills;
		private string mActionLanguages;
		private ActivityEngine mEngine;
		/// <summary>
		/// Set only by Dial(ghost, lockId, dialId); EnqueueDial leaves it unchanged.
		/// </summary>
		private string mLockId;
		private string mActivityId;
		private string mQualification;
		#endregion Private member variables

		public string Originator;
		/// <summary>
		/// DateTime.MaxValue means no dial has started yet; both dial methods overwrite it with
		/// local time before doing anything else.
		/// </summary>
		internal DateTime mDialingStart = DateTime.MaxValue;
		/// <summary>
		/// Remains DateTime.MaxValue until the first write to State, which stores the current local
		/// time.
		/// </summary>
		private DateTime mProgressStart = DateTime.MaxValue;
		private bool searchMode;
		private float abandonProximity;

		#region Internal methods
		/// <summary>
		/// The engine must not be null, because media, queue, skills, languages and activity id are
		/// all read from it; ci may be null here, but most members read mContactInformation without
		/// a null check.
		/// </summary>
		public Contact(
			ActivityEngine engine, 
			ContactInformation ci, 
			string contactListId
			)
		{
			mEngine = engine;
			mContactListId = contactListId;
			mContactInformation = ci;
			mState = DialingState.Dialing;
			mMedia = engine.Media;
			mQueueId = engine.QueueId;
			// Action skills are the engine's skills, with the contact's own skills appended after
			// a separator when both are present. For example, engine skills "A" and contact skills
			// "B" give "A", the separator, then "B"; if only one side has skills, that side alone
			// is used; a null ci gives the engine's skills.
			if(ci != null)
				if(!string.IsNullOrEmpty(ci.Skills))
				{
					if(!string.IsNullOrEmpty(engine.Skills))
						mActionSkills = engine.Skills + AA.FK(329) + ci.Skills;
					else
						mActionSkills = ci.Skills;
				}
				else
					mActionSkills = engine.Skills;
			else
				mActionSkills = engine.Skills;

			// Languages are taken from the engine only; the contact information adds none.
			mActionLanguages = engine.Languages;

			mActivityId = engine.Id;

			if (ci != null)
			{
				Originator = ci.Originator;
			}
		}
		#endregion

		public float AbandonProximity
		{
			get { return abandonProximity; }
			set { abandonProximity = value; }
		}

		#region Output properties

		public bool SearchMode
		{
			get { return searchMode; }
			set { searchMode = value; }
		}

		public string DialId
		{
			get
			{
				return mDialId;
			}
			set
			{
				mDialId = value;
			}
		}

		/// <summary>
		/// If true then the outcome of the dialing will not be dispatched to the application server.
		/// </summary>
		public bool DoNotDispatchDialingFinished
		{
			get
			{
				return mDoNotDispatchDialingFinished;
			}
			set
			{
				mDoNotDispatchDialingFinished = value;
			}
		}

		public string DialGroup
		{
			get
			{
				return mDialGroup;
			}
			set
			{
				mDialGroup = value;
			}
		}

		/// <summary>
		/// Gets the id of the contact data lock taking care of this contact.
		/// </summary>
		public string LockId
		{
			get
			{
				return mLockId;
			}
		}

		/// <summary>
		/// Gets the id of the ContactList that originated this contact.
		/// </summary>
		public string ContactListId
		{
			get
			{
				return mContactListId;
			}
			set
			{
				mContactListId = value;
			}
		}

		/// <summary>
		/// Gets the id of the activity that originated this contact.
		/// </summary>
		public string ActivityId
		{
			get
			{
				return mActivityId;
			}
		}

		/// <summary>
		/// Indicates whether the TargetReason is callback.
		/// </summary>
		public bool ContactReasonIsCallback
		{
			get
			{
				return mContactInformation.IsCallback;
			}
		}

		/// <summary>
		/// Gets the current dialing state of the contact.
		/// This can be: Waiting (not yet dialed), Dialing, Progress (a person may pick up the phone so that a conversation is taking place), Finished (the call has terminated) or Cancelled
		/// </summary>
		public DialingState State
		{
			get
			{
				return mState;
			}
			set
			{
				mState = value;

				// Only the first assignment sets the progress start, so later state changes keep
				// the original time.
				if(mProgressStart == DateTime.MaxValue)
					mProgressStart = DateTime.Now;
			}
		}

		/// <summary>
		/// Reading this property has a side effect: each read consumes one destination by appending
		/// its index to mDestDialed. It returns the cheapest unused destination whose media equals
		/// the contact's media and whose text is not empty, and stores that destination's role and
		/// type for Role, Type and DestinationMeaning. If nothing qualifies, it appends -1, returns
		/// null and keeps the previous role and type.
		/// </summary>
		public string Destination
		{
			get
			{
				ContactDestination dd;
				ContactDestination bestDestinationFound = null;
				int bestCost				= int.MaxValue;
				string bestDestination		= null;
				int bestDestIndex			= -1;
				
				int i = 0;
				while(i < mContactInformation.DestinationsCount)
				{
					if(!mDestDialed.Contains(i))
					{
						dd = mContactInformation.GetDestination(i);
						// Because the comparison is strict, ties go to the lowest index. For
						// example, with costs 5 (matching media), 2 (other media) and 3 (matching
						// media), index 2 is chosen with cost 3.
						if(bestCost > dd.Cost)
							if((dd.Media == mMedia) && !string.IsNullOrEmpty(dd.Destination))
							{
								bestCost = dd.Cost;
								bestDestination = dd.Destination;
								bestDestinationFound = dd;
								bestDestIndex = i;
							}
					}
					i++;
				}
				// This runs even when nothing was found, so a failed read still adds one entry
				// (-1) to the consumed list.
				mDestDialed.Add(bestDestIndex);
				
				if (bestDestinationFound != null)
				{
					mDestinationRole = bestDestinationFound.Role;
					mDestinationType = bestDestinationFound.Type;
				}

				return bestDestination;
			}
		}

		public ContactDestinationRole Role
		{
			get
			{
				return mDestinationRole;
			}
		}

		public ContactDestinationType Type
		{
			get
			{
				return mDestinationType;
			}
		}

		/// <summary>
		/// Maps the role and type of the last destination chosen by Destination to the field
		/// meaning passed to the blacklist check. Any role or type that no case covers falls back
		/// to HomePhone.
		/// </summary>
		public FieldMeanings DestinationMeaning
		{
			get
			{
				switch (mDestinationRole)
				{
					case ContactDestinationRole.Cellular:
						switch (mDestinationType)
						{
							case ContactDestinationType.Landline:
								return FieldMeanings.Cellular;
							case ContactDestinationType.Mobile:
								return FieldMeanings.SMS;
							case ContactDestinationType.Unknown:
								return FieldMeanings.Cellular;
						}
						break;
					case ContactDestinationRole.Work:
						switch (mDestinationType)
						{
							case ContactDestinationType.Landline:
								return FieldMeanings.HomePhone;
							case ContactDestinationType.Mobile:
								return FieldMeanings.Fax;
							case ContactDestinationType.Unknown:
								return FieldMeanings.HomePhone;
						}
						break;
					case ContactDestinationRole.Home:
						switch (mDestinationType)
						{
							case ContactDestinationType.Landline:
								return FieldMeanings.HomePhone;
							case ContactDestinationType.Mobile:
								return FieldMeanings.Fax;
							case ContactDestinationType.Unknown:
								return FieldMeanings.HomePhone;
						}
						break;
				}
				return FieldMeanings.HomePhone;
			}
		}

		/// <summary>
		/// Gets a value indicating whether there is remaining destinations for the contact.
		/// </summary>
		public bool HasDestination
		{
			get
			{
				// True while the number of consumed entries differs from the number of
				// destinations valid for this media. For example, with 2 valid destinations, two
				// reads of Destination make the count 2 and this returns false, until
				// ResetDestinations or ResetLastDestination removes entries.
				return mDestDialed.Count != mContactInformation.ValidDestinationsCount(mMedia);
			}
		}

		public string NoDestinationReason
		{
			get
			{
				// Builds the log text from the consumed-entry count, the valid-destination count
				// and the media; it is used when a dial is abandoned for lack of a destination.
				return string.Format(AA.FK(330), mDestDialed.Count, mContactInformation.ValidDestinationsCount(mMedia), mMedia);
			}
		}

		public int CongestionCount
		{
			get
			{
				return mCongestionCount;
			}
			set
			{
				mCongestionCount = value;
			}
		}

		/// <summary>
		/// Adds a destination to the list of destinations dialed.
		/// </summary>
		/// <param name="str">Destination dialed.</param>
		public void AddDialedDestination(string str)
		{
			// Records the dial id that is current at call time, so callers assign mDialId before
			// recording the destination.
			mDestinationsDialed.Add(str);
			mDialIds.Add(mDialId);
			mDialedTimestamps.Add(DateTime.UtcNow);
		}

		/// <summary>
		/// Gets the description associated with the target of the contact.
		/// </summary>
		public string Description
		{
			get
			{
				return mContactInformation.Description;
			}
		}

		/// <summary>
		/// Gets the dialing client associated with the contact.
		/// </summary>
		public DialerEngine.DialerClient DialerClient
		{
			get
			{
				return mDialerClient;
			}
			set
			{
				mDialerClient = value;
			}
		}

		/// <summary>
		/// Gets the destinations dialed to obtain this result.
		/// </summary>
		public string[] DestinationsDialed
		{
			get
			{
				// ToArray returns a new array, so callers cannot change the internal history
				// through it; the same holds for the other history arrays below.
				return mDestinationsDialed.ToArray();
			}
		}

		/// <summary>
		/// Gets the ids of the different dial events succeding each other.
		/// </summary>
		public string[] DialIds
		{
			get
			{
				return mDialIds.ToArray();
			}
		}

		/// <summary>
		/// Gets the timestamps of the different dial events succeding each other.
		/// </summary>
		public DateTime[] DialTimeStamps
		{
			get
			{
				return mDialedTimestamps.ToArray();
			}
		}

		/// <summary>
		/// Gets the shadowing reasons for the last destinations dialed to obtain this result.
		/// </summary>
		public DialDisconnectionReason[] DestinationEndReasons
		{
			get
			{
				return mDestEndReasons.ToArray();
			}
		}

		/// <summary>
		/// Gets the contact id this object represent.
		/// </summary>
		public string ContactId
		{
			get
			{
				return mContactInformation.ContactId;
			}
		}

		/// <summary>
		/// Gets the expected profit of treating this contact.
		/// </summary>
		public int ExpectedProfit
		{
			get
			{
				return mContactInformation.ExpectedProfit;
			}
		}

		/// <summary>
		/// Gets the contact information this contact is represented by.
		/// </summary>
		public ContactInformation ContactInformation
		{
			get
			{
				return mContactInformation;
			}
		}

		/// <summary>
		/// Gets the media number of this contact.
		/// </summary>
		public MediaType Media
		{
			get
			{
				return mMedia;
			}
		}

		/// <summary>
		/// Gets the starting time of the dialing.
		/// </summary>
		public DateTime DialingStart
		{
			get
			{
				return mDialingStart;
			}
		}
		/// <summary>
		/// Gets the starting time of the progress.
		/// </summary>
		public DateTime ProgressStart
		{
			get
			{
				return mProgressStart;
			}
		}

		/// <summary>
		/// Gets the number of seconds that elapsed since the contact was dialed.
		/// </summary>
		public int DialingDuration
		{
			get
			{
				// Uses local time, like mDialingStart. It is only meaningful after a dial has
				// started; before that the start is DateTime.MaxValue.
				return (int)DateTime.Now.Subtract(mDialingStart).TotalSeconds;
			}
		}

		/// <summary>
		/// Gets whether this contact has been cancelled before finishing dialing.
		/// </summary>
		public bool Cancelled
		{
			get
			{
				return mCancelled;
			}
		}

		public string Qualification
		{
			get
			{
				return mQualification;
			}
			set
			{
				mQualification = value;
			}
		}

		#endregion

		/// <summary>
		/// Resets all destinations for the contact list.
		/// </summary>
		public void ResetDestinations()
		{
			// Clears only the consumed indexes, so every destination can be chosen again; the dial
			// history lists are kept.
			mDestDialed.Clear();
		}

		/// <summary>
		/// Resets the last destination (used when a congestion event is generated).
		/// </summary>
		public void ResetLastDestination()
		{
			// Removes the most recently consumed index, which can be -1 from a failed read, so the
			// next Destination read can choose that destination again. An empty list is left as
			// is.
			if(mDestDialed.Count > 0)
				mDestDialed.RemoveAt(mDestDialed.Count - 1);
		}

		/// <summary>
		/// Same as the two-argument overload with reverse set to true.
		/// </summary>
		internal string ContactIdForV2(string contactId)
		{
			return ContactIdForV2(contactId, true);
		}

		/// <summary>
		/// In V2 mode, converts the id between the number format of the activity's campaign and
		/// that of the engine's location. reverse true converts from campaign format to location
		/// format, and false converts the other way.
		/// </summary>
		internal string ContactIdForV2(string contactId, bool reverse)
		{
			if(AdminAccess.IsV2)
			{
				try
				{
					IActivity a = mEngine.m_Engine.Admin.GetActivity(mActivityId);
					Campaign C = mEngine.m_Engine.Admin.GetCampaign(a.CampaignId);
					NumberFormat nmb1 = mEngine.m_Engine.Admin.GetNumberFormat(C.NumberFormat);
					Location L = mEngine.m_Engine.Admin.GetLocation(mEngine.LocationId);
					NumberFormat nmb2 = mEngine.m_Engine.Admin.GetNumberFormat(L.NumberFormat);
					// A conversion is applied only when the source format's engine reports that it
					// can convert to the target format's engine; otherwise execution falls through
					// to returning the input.
					if(reverse) 
					{
						if(nmb1.Engine.CanConvertTo(nmb2.Engine))
							return nmb1.Engine.ConvertTo(contactId, nmb2.Engine);
					}
					else
					{
						if(nmb2.Engine.CanConvertTo(nmb1.Engine))
							return nmb2.Engine.ConvertTo(contactId, nmb1.Engine);
					}
				}
				catch
				{
				}
			}
			// Reached when not in V2 mode, when no conversion applies, or after any exception in
			// the lookups, which is swallowed; in all these cases the id comes back unchanged.
			return contactId;
		}

		/// <summary>
		/// Cancel the progress of the contact dialing
		/// </summary>
		public void Cancel()
		{
			// Only the first call reaches the dialer client; later calls do nothing. The dialer
			// client must already be set, and the current mDialId is the one cancelled.
			if(mCancelled == false)
			{
				mCancelled = true;
				mDialerClient.CancelDialing(mDialId);
			}
		}

		/// <summary>
		/// Works as Dial(ghost, null, null);
		/// </summary>
		/// <returns>A DialId if a dialing was initiated or null otherwise.</returns>
		public string Dial(bool ghost)
		{
			// Passing null for both the lock id and the dial id means Dial generates a new dial id
			// and clears mLockId.
			return Dial(ghost, null, null);
		}

		/// <summary>
		/// Enques this contact to be dialed by a server.
		/// </summary>
		/// <returns>The Dial Id assigned for the conversation about to start. The current thread is not stopped for anything now.</returns>
		public string EnqueueDial()
		{
			try
			{
				// The start time and a fresh dial id are set before any other step, so even an
				// attempt that ends early leaves them updated.
				mDialingStart = DateTime.Now;
				
				mDialId = Guid.NewGuid().ToString(AA.FK(247));

				string destination = null;
				bool contactProviderChecksBlackLists = false;

				// Without a target destination, one is taken from the contact's own list; the
				// other branch dials the fixed target destination instead.
				if(mContactInformation.TargetDestination == null)
				{
					// HasDestination is checked first so that Destination, which consumes an
					// entry, is read only while unused destinations remain.
					if(HasDestination)
						destination = Destination;
					if(!string.IsNullOrEmpty(destination))
					{
						// Blacklist rule shared by all dial paths: if the contact provider
						// verifies the blacklist, the flag goes to the dialer as true. Otherwise,
						// when the engine can check, a positive result logs, suggests not retrying
						// the contact and returns null; a clean result sets the flag. When neither
						// applies, the flag stays false.
						if(mEngine.ContactProviderVerifiesBlackList)
						{
							contactProviderChecksBlackLists = true;
						}
						else
						{
							if (mEngine.IsAbleToCheckBlackList)
							{
								if (mEngine.CheckBlackList(destination, DestinationMeaning, DialingMode.Preview, mContactInformation.MeaningfulFields) > 0)
								{
									mEngine.Monitoring.Log(string.Format(AA.FK(3728), mContactInformation.ContactId, mLockId, destination), AA.FK(677));
									mEngine.SuggestDoNotRetry(mContactInformation.ContactListId, mContactInformation.ContactId, null, ContactState.DestinationInBlackList, null, false);
									return null;
								}
								else
									contactProviderChecksBlackLists = true;
							}
						}
						mEngine.Monitoring.Log(string.Format(AA.FK(3294), destination, mDialId, mContactInformation.ContactId, mMedia, mQueueId, mContactInformation.TargetHandler, mContactInformation.Description, mLockId), AA.FK(677), MonitoringLevel.Information);
						// The dial data is registered with the engine under the new id before the
						// dialer client is called, using the role and type that the Destination
						// read just stored.
						mEngine.AddDialData(mDialId, mContactInformation.ContactId, mContactListId, Role, Type);
						AddDialedDestination(destination);

						// Preview mode is used when the contact has no target handler, and
						// ConferenceInvite mode when it has one; the other dial paths pick the
						// mode the same way except the non-callback path of Dial.
						mDialerClient.EnqueueDial(
							mDialId, 
							mContactInformation.CustomerId,
							mContactInformation.ContactId, 
							mActivityId,
							destination, 
							mMedia, 
							mQueueId, 
							mActionSkills, 
							mActionLanguages, 
							mContactInformation.TargetHandler,
							mContactInformation.Description, 
							string.IsNullOrEmpty(mContactInformation.TargetHandler) ? (int)DialingMode.Preview : (int)DialingMode.ConferenceInvite,
							mContactInformation.ImportTag,
							mContactInformation.ImportSequence,
							mContactInformation.UUI,
							mContactInformation.Originator,
							mContactInformation.CarrierId,
							mContactInformation.LocationId,
							contactProviderChecksBlackLists,
							this.mDialGroup);
					}
					else
					{
						// no destination: log this
						mEngine.Monitoring.Log(string.Format(AA.FK(3616), destination, mDialId, mContactInformation.ContactId, mMedia, mQueueId, mContactInformation.TargetHandler, mContactInformation.Description, mLockId), AA.FK(677), MonitoringLevel.Information);
						// Even with no destination, the dial data is registered and the request is
						// still enqueued with a null destination, but nothing is added to the dial
						// history and the method returns null instead of the id.
						mEngine.AddDialData(mDialId, mContactInformation.ContactId, mContactListId, Role, Type);
						mDialerClient.EnqueueDial(
							mDialId, 
							mContactInformation.CustomerId, 
							mContactInformation.ContactId,
							mActivityId,
							destination,
							mMedia, 
							mQueueId, 
							mActionSkills,
							mActionLanguages,
							mContactInformation.TargetHandler,
							mContactInformation.Description,
							string.IsNullOrEmpty(mContactInformation.TargetHandler) ? (int)DialingMode.Preview : (int)DialingMode.ConferenceInvite,
							mContactInformation.ImportTag,
							mContactInformation.ImportSequence,
							mContactInformation.UUI,
							mContactInformation.Originator,
							mContactInformation.CarrierId,
							mContactInformation.LocationId,
							contactProviderChecksBlackLists,
							this.mDialGroup);

						return null;
					}
				}
				else
				{
					if(mEngine.ContactProviderVerifiesBlackList)
					{
						contactProviderChecksBlackLists = true;
					}
					else
					{
						if (mEngine.IsAbleToCheckBlackList)
						{
							if (mEngine.CheckBlackList(mContactInformation.TargetDestination.Destination, DestinationMeaning, DialingMode.Preview, mContactInformation.MeaningfulFields) > 0)
							{
								mEngine.Monitoring.Log(string.Format(AA.FK(3728), mContactInformation.ContactId, mLockId, mContactInformation.TargetDestination.Destination), AA.FK(677));
								mEngine.SuggestDoNotRetry(mContactInformation.ContactListId, mContactInformation.ContactId, null, ContactState.DestinationInBlackList, null, false);
								return null;
							}
							else
								contactProviderChecksBlackLists = true;
						}
					}

					mEngine.Monitoring.Log(string.Format(AA.FK(3478), mContactInformation.TargetDestination.Destination, mDialId, mContactInformation.ContactId, mMedia, mQueueId, mContactInformation.TargetHandler, mContactInformation.Description, mLockId), AA.FK(677), MonitoringLevel.Information);
					// A fixed target destination is registered with a Home role and Landline type,
					// whatever it really is.
					mEngine.AddDialData(mDialId, mContactInformation.ContactId, mContactListId, ContactDestinationRole.Home, ContactDestinationType.Landline);
					AddDialedDestination(mContactInformation.TargetDestination.Destination);
					mDialerClient.EnqueueDial(
						mDialId, 
						mContactInformation.CustomerId,
						mContactInformation.ContactId, 
						mActivityId,
						mContactInformation.TargetDestination.Destination, 
						mMedia, 
						mQueueId, 
						mActionSkills,
						mActionLanguages,
						mContactInformation.TargetHandler,
						mContactInformation.Description,
						string.IsNullOrEmpty(mContactInformation.TargetHandler) ? (int)DialingMode.Preview : (int)DialingMode.ConferenceInvite,
						mContactInformation.ImportTag,
						mContactInformation.ImportSequence,
						mContactInformation.UUI,
						mContactInformation.Originator,
						mContactInformation.CarrierId,
						mContactInformation.LocationId,
						contactProviderChecksBlackLists,
						this.mDialGroup);
				}
				
				// Returning the id only means the request was handed to the dialer client; the
				// thread does not wait for the call.
				return mDialId;
			}
			catch(Exception X)
			{
				// Any exception along the way is logged and turned into a null return, so callers
				// cannot tell it apart from a blacklisted or missing destination.
				mEngine.Monitoring.Log(X, AA.FK(677));
				return null;
			}
		}

		/// <summary>
		/// Dials this contact. It does so in a synchronous manner such that the current thread will have to wait until the call-setup phase of dialing is finished.
		/// This does not mean, however, that the contact has been answered yet.
		/// </summary>
		/// <param name="ghost">Indicates whether the contact has to be dialed as a ghost (an auto-detect is attempted and the system hangs up).</param>
		/// <returns>The Dial Id assigned for the conversation about to start. The current thread is not stopped for anything now.</returns>
		public string Dial(bool ghost, string lockId, string dialId)
		{
			try
			{
				// Like EnqueueDial, the start time is set first; unlike it, this method also
				// stores the lock id, which may be null.
				mDialingStart = DateTime.Now;

				// A dial id supplied by the caller is reused as is; otherwise a new GUID string is
				// generated.
				mDialId = dialId ?? Guid.NewGuid().ToString(AA.FK(248));
				mLockId = lockId;

				// Callback contacts dial with the agent mode chosen from the target handler, while
				// other contacts go through the predictive path below.
				if (mContactInformation.IsCallback)
				{
					string destination = null;
					bool contactProviderChecksBlackLists = false;

					if (mContactInformation.TargetDestination == null)
					{
						// The non-short-circuit | still evaluates the left side when ghost is
						// true, so a destination is consumed when one is available. A ghost dial
						// continues even when the destination stays null.
						if ((HasDestination && !string.IsNullOrEmpty(destination = Destination)) | ghost)
						{
							if (mEngine.ContactProviderVerifiesBlackList)
							{
								contactProviderChecksBlackLists = true;
							}
							else
							{
								if (mEngine.IsAbleToCheckBlackList)
								{
									// The mode passed to the blacklist check is Ghost for a ghost
									// dial, else Callback when there is no lock id, else
									// ForcedCallback. For example, ghost false with lock id "L1"
									// gives ForcedCallback.
									if (mEngine.CheckBlackList(destination, DestinationMeaning, ghost ? DialingMode.Ghost : string.IsNullOrEmpty(lockId) ? DialingMode.Callback : DialingMode.ForcedCallback, mContactInformation.MeaningfulFields) > 0)
									{
										mEngine.Monitoring.Log(string.Format(AA.FK(3728), mContactInformation.ContactId, mLockId, destination), AA.FK(677));
										mEngine.SuggestDoNotRetry(mContactInformation.ContactListId, mContactInformation.ContactId, null, ContactState.DestinationInBlackList, null, false);
										return null;
									}
									else
										contactProviderChecksBlackLists = true;
								}
							}

							// Agent information goes to the single target handler (with the flag
							// true) when one is set, and otherwise to the agents of the dial group
							// (with the flag false). A failure here is logged and does not stop
							// the dial.
							try
							{
								if (!string.IsNullOrEmpty(mContactInformation.TargetHandler))
                                    mDialerClient.DispatchAgentInfo(
                                        mDialingStart,
                                        destination,
										mContactInformation.CustomerId,
										mContactInformation.Description,
									    mActivityId,
										new string[] { mContactInformation.TargetHandler },
                                        true
                                    );
								else
                                    mDialerClient.DispatchAgentInfo(
                                        mDialingStart,
                                        destination,
										mContactInformation.CustomerId,
										mContactInformation.Description,
                                        mActivityId,
                                        mEngine.m_Engine.GetAgentsInDialingGroup(this.mDialGroup),
                                        false
                                    );
							}
							catch (Exception X)
							{
								mEngine.Monitoring.Log(X, AA.FK(677));
							}

							mEngine.Monitoring.Log(string.Format(AA.FK(3866), destination, mDialId, mContactInformation.ContactId, mMedia, mQueueId, mContactInformation.TargetHandler, mContactInformation.Description, mLockId), AA.FK(677), MonitoringLevel.Information);
							// Dial data and history are recorded before calling the dialer client,
							// so they exist even if that call throws.
							mEngine.AddDialData(mDialId, mContactInformation.ContactId, mContactListId, Role, Type);
							AddDialedDestination(destination);

							// Unlike EnqueueDial, this also passes the lock id, the ghost flag,
							// voicemail settings, abandon proximity, dial history and the
							// restricted start date.
							mDialerClient.Dial(
								mDialId, 
								mContactInformation.CustomerId,
								mContactInformation.ContactId, 
								mLockId, 
								mActivityId,
								destination, 
								mMedia, 
								mQueueId, 
								mActionSkills,
								mActionLanguages,
								mContactInformation.TargetHandler,
								mContactInformation.Description,
								ghost, 
								string.IsNullOrEmpty(mContactInformation.TargetHandler) ? (int)DialingMode.Preview : (int)DialingMode.ConferenceInvite,
								mContactInformation.ImportTag,
								mContactInformation.ImportSequence,
								mContactInformation.UUI,
								mContactInformation.Originator,
								mContactInformation.CarrierId, 
								mContactInformation.LocationId,
								contactProviderChecksBlackLists,
								this.mDialGroup,
								mContactInformation.Voicemail,
								mContactInformation.VoicemailResource,
								AbandonProximity,
								mContactInformation.DialHistory,
								mContactInformation.RestrictedDialStartDate);
						}
						else
						{
							// Reached only when the dial is not a ghost dial and no usable
							// destination could be consumed; nothing is sent and null is returned.
							mEngine.Monitoring.Log(string.Format(AA.FK(4016), mContactInformation.ContactId, mLockId, NoDestinationReason), AA.FK(677));
							return null;
						}
					}
					else
					{
						// The fixed target destination goes through the same blacklist rule, mode
						// choice and agent notification as the destination-list branch above.
						if (mEngine.ContactProviderVerifiesBlackList)
						{
							contactProviderChecksBlackLists = true;
						}
						else
						{
							if (mEngine.IsAbleToCheckBlackList)
							{
								if (mEngine.CheckBlackList(mContactInformation.TargetDestination.Destination, DestinationMeaning, ghost ? DialingMode.Ghost : string.IsNullOrEmpty(lockId) ? DialingMode.Callback : DialingMode.ForcedCallback, mContactInformation.MeaningfulFields) > 0)
								{
									mEngine.Monitoring.Log(string.Format(AA.FK(3728), mContactInformation.ContactId, mLockId, mContactInformation.TargetDestination.Destination), AA.FK(677));
									mEngine.SuggestDoNotRetry(mContactInformation.ContactListId, mContactInformation.ContactId, null, ContactState.DestinationInBlackList, null, false);
									return null;
								}
								else
									contactProviderChecksBlackLists = true;
							}
						}

						try
						{
							if (!string.IsNullOrEmpty(mContactInformation.TargetHandler))
								mDialerClient.DispatchAgentInfo(
									mDialingStart,
									mContactInformation.TargetDestination.Destination,
									mContactInformation.CustomerId,
									mContactInformation.Description,
									mActivityId,
									new string[] { mContactInformation.TargetHandler },
									true
								);
							else
								mDialerClient.DispatchAgentInfo(
									mDialingStart,
									mContactInformation.TargetDestination.Destination,
									mContactInformation.CustomerId,
									mContactInformation.Description,
									mActivityId,
									mEngine.m_Engine.GetAgentsInDialingGroup(this.mDialGroup),
									false
								);
						}
						catch (Exception X)
						{
							mEngine.Monitoring.Log(X, AA.FK(677));
						}

						mEngine.Monitoring.Log(string.Format(AA.FK(4128), mContactInformation.TargetDestination.Destination, mDialId, mContactInformation.ContactId, mMedia, mQueueId, mContactInformation.TargetHandler, mContactInformation.Description, mLockId), AA.FK(677), MonitoringLevel.Information);
						// As in EnqueueDial, a target destination is registered as Home and
						// Landline.
						mEngine.AddDialData(mDialId, mContactInformation.ContactId, mContactListId, ContactDestinationRole.Home, ContactDestinationType.Landline);
						AddDialedDestination(mContactInformation.TargetDestination.Destination);
						mDialerClient.Dial(
							mDialId, 
							mContactInformation.CustomerId,
							mContactInformation.ContactId, 
							mLockId, 
							mActivityId,
							mContactInformation.TargetDestination.Destination, 
							mMedia, 
							mQueueId,
							mActionSkills,
							mActionLanguages,
							mContactInformation.TargetHandler,
							mContactInformation.Description,
							ghost, 
							string.IsNullOrEmpty(mContactInformation.TargetHandler) ? (int)DialingMode.Preview : (int)DialingMode.ConferenceInvite, 
							mContactInformation.ImportTag, 
							mContactInformation.ImportSequence, 
							mContactInformation.UUI, 
							mContactInformation.Originator,
							mContactInformation.CarrierId, 
							mContactInformation.LocationId, 
							contactProviderChecksBlackLists,
							this.mDialGroup,
							mContactInformation.Voicemail,
							mContactInformation.VoicemailResource,
							AbandonProximity,
							mContactInformation.DialHistory,
							mContactInformation.RestrictedDialStartDate);
					}
				}
				else
				{
					string destination = null;
					bool contactProviderChecksBlackLists = false;

					// Non-callback contacts ignore any target destination and always pick from the
					// contact's own destination list.
					if ((HasDestination && !string.IsNullOrEmpty(destination = Destination)) | ghost)
					{
						// This guard skips the blacklist check for a ghost dial that has no
						// destination, so the flag then stays false.
						if (!string.IsNullOrEmpty(destination))
						{
							if (mEngine.ContactProviderVerifiesBlackList)
							{
								contactProviderChecksBlackLists = true;
							}
							else
							{
								if (mEngine.IsAbleToCheckBlackList)
								{
									if (mEngine.CheckBlackList(destination, DestinationMeaning, ghost ? DialingMode.Ghost : string.IsNullOrEmpty(lockId) ? DialingMode.Callback : DialingMode.ForcedCallback, mContactInformation.MeaningfulFields) > 0)
									{
										mEngine.Monitoring.Log(string.Format(AA.FK(3728), mContactInformation.ContactId, mDialId, destination), AA.FK(677));
										mEngine.SuggestDoNotRetry(mContactInformation.ContactListId, mContactInformation.ContactId, null, ContactState.DestinationInBlackList, null, false);
										return null;
									}
									else
										contactProviderChecksBlackLists = true;
								}
							}
						}

                        try
                        {
                            // Agent information always goes to the dial group here, with the flag
                            // false, because this path never uses a target handler.
                            mDialerClient.DispatchAgentInfo(
                                mDialingStart,
                                destination,
                                mContactInformation.CustomerId,
                                mContactInformation.Description,
                                mActivityId,
                                mEngine.m_Engine.GetAgentsInDialingGroup(this.mDialGroup),
                                false
                            );
                        }
                        catch (Exception X)
                        {
                            mEngine.Monitoring.Log(X, AA.FK(677));
                        }



						mEngine.Monitoring.Log(string.Format(AA.FK(4266), destination, mDialId, mContactInformation.ContactId, mMedia, mQueueId, mContactInformation.Description, mLockId), AA.FK(677), MonitoringLevel.Information);
						mEngine.AddDialData(mDialId, mContactInformation.ContactId, mContactListId, Role, Type);
						AddDialedDestination(destination);

						// A null target handler and Predictive mode are passed, unlike the
						// callback path.
						mDialerClient.Dial(
							mDialId, 
							mContactInformation.CustomerId, 
							mContactInformation.ContactId, 
							mLockId, 
							mActivityId,
							destination, 
							mMedia, 
							mQueueId, 
							mActionSkills,
							mActionLanguages,
							null,
							mContactInformation.Description, 
							ghost, 
							(int)DialingMode.Predictive,
							mContactInformation.ImportTag, 
							mContactInformation.ImportSequence, 
							mContactInformation.UUI, 
							mContactInformation.Originator,
							mContactInformation.CarrierId, 
							mContactInformation.LocationId,
							contactProviderChecksBlackLists,
							this.mDialGroup,
							mContactInformation.Voicemail,
							mContactInformation.VoicemailResource,
							AbandonProximity,
							mContactInformation.DialHistory,
							mContactInformation.RestrictedDialStartDate);
					}
					else
					{
						// Reached only when the dial is not a ghost dial and no destination was
						// found; one destination entry may still have been consumed by the
						// Destination read.
						mEngine.Monitoring.Log(string.Format(AA.FK(4312), mContactInformation.ContactId, mLockId, NoDestinationReason), AA.FK(677));
						return null;
					}
				}
				// Returned on every path that reached the dialer client, including a ghost dial
				// with a null destination.
				return mDialId;
			}
			catch (Exception X)
			{
				// Exceptions end in a logged entry and a null result, just as in EnqueueDial.
				mEngine.Monitoring.Log(X, AA.FK(677));
				return null;
			}
		}

		/// <summary>
		/// Used by the contact list and ActivityEngine to communicate with each other on the destination being dialed.
		/// </summary>
		public void DialResult(DialDisconnectionReason endReason)
		{
			// Appends only; callers report one end reason per finished destination, and
			// DestinationEndReasons returns them in that order.
			mDestEndReasons.Add(endReason);
		}

		/// <summary>
		/// In an ascending sort, contacts that are neither Dialing nor in Progress come before
		/// active ones, and active contacts are ordered by DialingStart with the most recent first.
		/// A null other sorts before this contact.
		/// </summary>
		public int CompareTo(Contact other)
		{
			if (other == null)
				return 1;
			if (object.ReferenceEquals(other, this))
				return 0;
			// Two inactive contacts compare as equal (0), so their relative order depends on the
			// sort algorithm.
			if (other.State == DialingState.Dialing || other.State == DialingState.Progress)
			{
				// The difference in milliseconds is cast to int: if this contact started at
				// 10:00:00.000 and other at 10:00:01.500, the result is 1500, so this contact
				// sorts after the one that started later.
				if (this.State == DialingState.Dialing || this.State == DialingState.Progress)
					return (int)(other.DialingStart - this.DialingStart).TotalMilliseconds;
				else
					return -1;
			}
			else
			{
				// An active contact compared with an inactive one returns 1, which keeps active
				// contacts after inactive ones, matching the -1 returned in the branch above.
				if (this.State == DialingState.Dialing || this.State == DialingState.Progress)
					return 1;
				else
					return 0;
			}
		}
	}
}
