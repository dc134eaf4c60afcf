using System;
using System.Collections.Generic;
using System.Diagnostics;

using ZalriRex.Db;
using ZalriRex.Cti;

namespace ZalriRex.Dialer
{
	/// <summary>
	/// Maintains agent status over media and exposes methods intended to adjust that status.
	/// </summary>
	public class Agent
	{
		private object _lockSelf = new object();

		#region Members

		private string _id;
		private MediaType _allowedMedias;
		private AgentState _state;
		private DateTime _dtLastState;
		private string _contactAssociation;
		private string _location;
		private AgentState _lastState;
		private int _lastOnlineDuration;
		private int _lastWrapupDuration;
        private string _locked;
        private List<MediaType> _callbacksToDo = new List<MediaType>();
		private bool _lockingAllowed;
		private DialerEngine _engine;
		/// <summary>
		/// MinValue means no lock request has been refused yet.
		/// </summary>
		private DateTime _lastLockAttemptRefusal = DateTime.MinValue;
		private string[] _teams;
		private string[] _queues = new string[0];
		private string[] _alerts = new string[0];
        private List<AdminDialingGroup.AdminDialingGroupSkill> _skills;

		private bool _triggerReady;
		#endregion

		#region Constructors
		/// <summary>
		/// Initializes a new instance of the Agent class.
		/// </summary>
		public Agent(string id, DialerEngine engine)
		{
			_id = id;
			// No media is allowed until AllowedMedias is set.
			_allowedMedias = 0;
			_state = AgentState.LoggedOff;
			_dtLastState = DateTime.Now;
			_engine = engine;
		}
		#endregion

		public bool SetLocked(DialerEngine engine, string str, bool unlockTriggersReady)
		{
			lock(_lockSelf)
			{
				if(_lockingAllowed)
				{
					if(_locked == null)
					{
                        if (engine.DispatchLockAgent(_id, str))
                        {
                            _locked = str;
                            _triggerReady = unlockTriggersReady;
                            return true;
                        }
                        else
                        {
                            _lastLockAttemptRefusal = DateTime.Now;
                            return false;
                        }
					}
				}
				_lastLockAttemptRefusal = DateTime.Now;
				return false;
			}
		}

		public void SetUnlocked(DialerEngine engine, bool triggerReady)
		{
			lock(_lockSelf)
			{
				engine.DispatchUnlockAgent(_id);
				// Unlocking makes the agent eligible again for the next SetLocked.
				_lockingAllowed = true;
				_locked = null;
				// Ready is dispatched only when both the flag stored by SetLocked and the caller's
				// flag are true. The stored flag is then cleared, so a later unlock will not send
				// Ready again.
				if(_triggerReady & triggerReady)
				{
					_triggerReady = false;
					engine.DispatchReadyVoice(_id);
				}
			}
		}

		#region Admin properties accessors

		/// <summary>
		/// Gets the Agent's Id
		/// </summary>
		public string Id
		{
			get { return _id; }
		}

		public DateTime LastRefusedLockRequest
		{
			get { return _lastLockAttemptRefusal; }
		}
		/// <summary>
		/// Gets or sets the Agent's State.
		/// </summary>
		public AgentState State
		{
			get { return _state; }
			set
			{
				// Setting the same state keeps the original timestamp, so DurationInCurrentState
				// keeps counting. Durations are recorded only when leaving Online or Wrapup:
				// Online at 10:00:00 then Wrapup at 10:02:30 gives LastOnlineDuration = 150.
				if (value != _state)
				{
					if (_state == AgentState.Online)
						_lastOnlineDuration = (int) DateTime.Now.Subtract(_dtLastState).TotalSeconds;
					else if (_state == AgentState.Wrapup)
						_lastWrapupDuration = (int) DateTime.Now.Subtract(_dtLastState).TotalSeconds;

					_lastState = _state;
					_dtLastState = DateTime.Now;
				}

				_state = value;
			}
		}

		/// <summary>
		/// Gets or sets the Agent's AllowedMedias.
		/// </summary>
		public MediaType AllowedMedias
		{
			get { return _allowedMedias; }
			set { _allowedMedias = value; }
		}
		
		/// <summary>
		/// Gets or sets the Contact Id associated or handled by the Agent.
		/// </summary>
		public string ContactAssociation
		{
			get { return _contactAssociation; }
			set { _contactAssociation = value; }
		}

		/// <summary>
		/// Tells whether this agent handles the given queue and is part of the given location.
		/// </summary>
		/// <param name="queueId">Queue Server Id</param>
		/// <param name="location">Location Id</param>
		/// <returns>True if the queue and location criteria are met, false otherwise</returns>
		public bool Handles(string queueId, string location)
		{
            // A negative location cost means the locations do not match. This is checked before
            // any queue.
            if (_engine.ComputeLocationCost(location, _location) < 0)
            {
                Trace.WriteLine(String.Format("Agent [{0}], location [{1}] doesn't match location [{2}]", _id, _location, location));
                return false;
            }

			for (int i = 0; i < _queues.Length; i++)
			{
				// The comparison is ordinal and case-sensitive, and a null queueId never matches.
				if (_queues[i].Equals(queueId))
					return true;
			}

			return false;
		}

		/// <summary>
		/// Gets or sets the Agent's outbound Queues.
		/// </summary>
		public string[] ActiveOutboundQueues
		{
			get
			{
				return _queues;
			}
			set
			{
				_queues = value;
			}
		}
		
		/// <summary>
		/// Gets or sets the Agent's Location.
		/// </summary>
		public string Location
		{
			get { return _location; }
			set { _location = value; }
		}

		/// <summary>
		/// Gets the time the Agent spent in the last Online state.
		/// </summary>
		public int LastOnlineDuration
		{
			get { return _lastOnlineDuration; }
		}

		/// <summary>
		/// Gets the time spent in the last Wrapup state.
		/// </summary>
		public int LastWrapupDuration
		{
			get { return _lastWrapupDuration; }
		}

		/// <summary>
		/// Gets the Agent's last state.
		/// </summary>
		public AgentState LastState
		{
			get { return _lastState; }
		}

		/// <summary>
		/// Gets time spent in current state.
		/// </summary>
		public int DurationInCurrentState
		{
			// This is whole seconds since the last state change, with the fraction truncated.
			get { return (int) DateTime.Now.Subtract(_dtLastState).TotalSeconds; }
		}

		/// <summary>
		/// Gets the Id of the Activity the agent is handling.
		/// </summary>
		public string Locked
		{
			get { return _locked; }
		}

		/// <summary>
		/// Gets or sets a boolean value that lets the agent be
		/// eligible for locking/dispatching.
		/// </summary>
		public bool LockingAllowed
		{
			get { return _lockingAllowed; }
			set { _lockingAllowed = value; }
		}

		/// <summary>
		/// Returns a value indicating whether the given media has a callback waiting.
		/// </summary>
		/// <param name="media">The dimension to check.</param>
		/// <returns>True if there is a callback pending, false otherwise.</returns>
		public bool GetCallbackToDo(MediaType media)
		{
			if(_callbacksToDo.Contains(media))
				return true;
			return false;
		}

		/// <summary>
		/// Sets or resets the pending callback for the given media.
		/// </summary>
		/// <param name="media">The dimension to check.</param>
		/// <param name="callback">True if there is a callback pending, false otherwise.</param>
        public void SetCallbackToDo(MediaType media, bool callback, string id)
		{
			if(callback)
			{
				// The list is used as a set, so each media is held at most once.
				if(!_callbacksToDo.Contains(media))
				{
					DialerEngine.Monitoring.Log(string.Format
						("Agent is cleared out over media [{0}]: [ToDo={1}:{2}].", _id, callback, id), "Warning");
					_callbacksToDo.Add(media);
				}
			}
			else
			{
				if(_callbacksToDo.Contains(media))
				{
					DialerEngine.Monitoring.Log(string.Format
						("Agent is cleared out over media [{0}]: [ToDo={1}:{2}].", _id, callback, id), "Warning");
					bool b = _callbacksToDo.Remove(media);
				}
			}
		}

		/// <summary>
		/// Clears all the pending callbacks, in all medias.
		/// </summary>
		public void SetNoCallbackToDo()
		{
			while(_callbacksToDo.Count > 0)
				_callbacksToDo.RemoveAt(0);
		}

		/// <summary>
		/// Gets or sets the Agent's teams.
		/// </summary>
		public string[] Teams
		{
			get { return _teams; }
			set { _teams = value; }
		}

        public List<AdminDialingGroup.AdminDialingGroupSkill> Skills
        {
            get { return _skills; }
            internal set { _skills = value; }
        }
		#endregion
	}
}
