/*
 * Keeps the ACD's routing state for one agent: the media types the agent can take, its team
 * memberships and which are routed, its skill levels, any reserved interaction, and the timers
 * behind its distribution scores. LoadFrom rebuilds teams and skills from an admin Agent record
 * while carrying over which teams were routed before. CheckTimeouts is called with the current
 * time on each pass; it lowers the skip counter, releases a reservation older than 60 seconds and
 * drops distribution after 60 seconds without a message. The State setter banks time spent
 * Available, and Statistics turns that time into one score per DistributionMethod plus the agent's
 * bias from the ACD.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ZalriRex;
using ZalriRex.ACD;
using ZalriRex.Admin;
using ResourceText = A.NB;

sealed class AgentRecord
{
    /// <summary>
    /// Seconds threshold for IsIdleTooLong; it is 0 until LoadFrom sets it to 1.
    /// </summary>
    private int idleTimeLoop;
    private ZalriRex.ACD.ACD RCACD;
    private string tag;
    private string account;
    private string agentPhone;
    /// <summary>
    /// Start of the current or most recent Available spell; activeSeconds holds whole seconds
    /// banked from earlier spells, and the State setter keeps both.
    /// </summary>
    private DateTime activeStartTime;
    private int activeSeconds;
    private string id;
    private bool isDistributing;
    private AgentState state;
    private MediaType asMediaTypes;
    private DateTime lastMessageSent;
    private Interaction currentInteraction;
    /// <summary>
    /// Number of distribution loops still to skip; StartCall sets it, and CheckTimeouts lowers it
    /// by one per call and never below zero.
    /// </summary>
    private long timeoutCounter;
    private bool addView;
    private string updatedFromAgent;
    private bool isSuspended;
    private string resenting;
    private DateTime resentingTime;

    internal DateTime CallStart;

    /// <summary>
    /// Only ever set here in this class, so the LongestAvailableAgent score divides by the age of
    /// this record.
    /// </summary>
    private DateTime lastMessageActiveTime = DateTime.Now;
    private DateTime stateChangedTime = DateTime.Now;

    private List<TeamMembership> agentTeams = new List<TeamMembership>();

    private Dictionary<String, float> skills = new Dictionary<string, float>();

    private bool enablePreferredAgent = true;
    private bool isAgentViewable = true;

    /// <summary>
    /// tag becomes AgentId and i becomes LocationId.
    /// </summary>
    internal AgentRecord(ZalriRex.ACD.ACD thiz, String tag, String i)
    {
        RCACD = thiz;
        this.tag = tag;
        id = i;
    }

    /// <summary>
    /// After this, AgentTeam returns an empty array until teams are preferred again.
    /// </summary>
    internal void ClearPreferences()
    {
        foreach (TeamMembership team in agentTeams)
        {
            team.IsRouted = false;
        }
    }

    internal void SetAllPreferred()
    {
        foreach (TeamMembership team in agentTeams)
        {
            team.IsRouted = true;
        }
    }

    /// <summary>
    /// Ordinal, case-sensitive match; it only sets flags, so teams that do not match keep whatever
    /// flag they had.
    /// </summary>
    internal void PreferTeam(string teamId)
    {
        foreach (TeamMembership team in agentTeams)
        {
            if (team.Team.Id.Equals(teamId, StringComparison.Ordinal))
            {
                team.IsRouted = true;
            }
        }
    }

    /// <summary>
    /// Works like PreferTeam for each listed id; an empty array changes nothing and no flag is ever
    /// cleared.
    /// </summary>
    internal void PreferTeams(string[] teams)
    {
        foreach (TeamMembership team in agentTeams)
        {
            for (int i = 0; i < teams.Length; i++)
            {
                if (team.Team.Id.Equals(teams[i], StringComparison.Ordinal))
                {
                    team.IsRouted = true;
                }
            }
        }
    }

    /// <summary>
    /// Returns whether the agent is still distributing after both timeouts are applied.
    /// </summary>
    internal bool CheckTimeouts(DateTime now)
    {
        // Clear task counter
        long ret = timeoutCounter;
        // The ACD flag is raised only when the value actually moved: a counter of 3 becomes 2 and
        // sets the flag, but a counter of 0 stays 0 and leaves it unset.
        timeoutCounter--;
        if (timeoutCounter < 0)
        {
            timeoutCounter = 0;
        }
        if (timeoutCounter != ret)
        {
            RCACD.SkippedLoopsChanged = true;
        }

        if (currentInteraction != null)
        {
            // Check for reservation timeout
            if (now.Subtract(CallStart).TotalSeconds > 60)
            {
                ZalriRex.ACD.ACD.Monitoring.Log(string.Format(ResourceText.A(617), AgentId), ResourceText.A(212));
                this.StartCall(null, null, 0L);
            }
        }
        if (isDistributing)
        {
            // Check for agent distribution timeout
            if (now.Subtract(lastMessageSent).TotalSeconds > 60)
            {
                ZalriRex.ACD.ACD.Monitoring.Log(string.Format(ResourceText.A(801), AgentId), ResourceText.A(212));
                isDistributing = false;
            }
        }
        return isDistributing;
    }

    /// <summary>
    /// The OR keeps media types that were already enabled; a null teams array routes every
    /// membership, otherwise only the listed teams are added as routed.
    /// </summary>
    internal void AddMedia(MediaType media, String[] teams)
    {
        // add media type to agent
        Available = Available | media;

        if (teams == null)
        {
            SetAllPreferred();
        }
        else
        {
            PreferTeams(teams);
        }

        // Goes through SetAvailable(false), which leaves lastMessageSent unchanged.
        IsAgentDistributing = false;

        if (currentInteraction != null)
        {
            ZalriRex.ACD.ACD.Monitoring.Log(string.Format(ResourceText.A(846), AgentId), ResourceText.A(212));
            this.StartCall(null, null, 0L);
        }
        // Assigning Available starts a new active spell in the State setter.
        State = AgentState.Available;
    }

    internal bool IsIdleTooLong()
    {
        // lastMessageSent only changes when distribution is turned on, so this measures time since
        // the last distribution started.
        return (System.DateTime.Now.Subtract(lastMessageSent).TotalSeconds > idleTimeLoop);
    }

    internal List<TeamMembership> AgentTeams
    {
        get { return agentTeams; }
    }

    internal bool IsAgentViewable
    {
        get { return isAgentViewable; }
        set { isAgentViewable = value; }
    }

    internal string ResentEmailAgent
    {
        get
        {
            return resenting;
        }
        // Only a non-empty value stamps resentingTime; ExpireReason clears the value 600 seconds
        // after that stamp.
        set
        {
            resenting = value;
            if (!String.IsNullOrEmpty(resenting))
            {
                resentingTime = System.DateTime.Now;
            }
        }
    }

    internal bool EnablePreferredAgent
    {
        get { return enablePreferredAgent; }
        set { enablePreferredAgent = value; }
    }

    internal string LocationId
    {
        get { return id; }
        set { id = value; }
    }

    /// <summary>
    /// One slot per DistributionMethod value, found by casting the slot number to the enum; methods
    /// without a case keep 0 and get no bias.
    /// </summary>
    internal float[] Statistics
    {
        get
        {
            DateTime now = System.DateTime.Now;
            float[] ret = new float[Enum.GetValues(typeof(DistributionMethod)).Length];
            float bias = RCACD.GetPersonDistBias(tag);
            for (var i = 0; i < ret.Length; i++)
            {
                switch ((ZalriRex.DistributionMethod)i)
                {
                    case DistributionMethod.LongestAvailableAgent:
                        // Share of the record's lifetime spent Available. For example, a record
                        // 100 s old with 30 s banked and 20 s into its current spell scores
                        // (20+30)/100 = 0.5 plus bias. A zero elapsed time yields the bias alone,
                        // which avoids an infinite or NaN score.
                        double tot = now.Subtract(lastMessageActiveTime).TotalSeconds;
                        if (tot != 0)
                        {
                            if (state == AgentState.Available)
                            {
                                ret[i] = (float)((now.Subtract(activeStartTime).TotalSeconds + activeSeconds) / tot) + bias;
                            }
                            else
                            {
                                ret[i] = (float)(activeSeconds / tot) + bias;
                            }
                        }
                        else
                        {
                            ret[i] = bias;
                        }
                        break;
                    case DistributionMethod.LongestPresentedAgent:
                        // Seconds since the latest Available spell began, read with a fresh clock
                        // value rather than now.
                        ret[i] = ((float)System.DateTime.Now.Subtract(activeStartTime).TotalSeconds) + bias;
                        break;
                    case DistributionMethod.OldestQuickAgent:
                        // Current spell plus banked seconds, e.g. 20 + 30 = 50 plus bias.
                        ret[i] = (float)(now.Subtract(activeStartTime).TotalSeconds + activeSeconds) + bias;
                        break;
                }
            }
            return ret;
        }
    }

    internal Interaction CurrentInteraction
    {
        get { return currentInteraction; }
    }

    internal long TimeoutCounter
    {
        set { timeoutCounter = value; }
        get { return timeoutCounter; }
    }

    /// <summary>
    /// A null interaction releases the reservation; otherwise CallStart is set to start, or to the
    /// current time when start is missing. The timeout is stored in both cases.
    /// </summary>
    internal void StartCall(Interaction interaction, Nullable<DateTime> start, long timeout)
    {
        currentInteraction = interaction;

        timeoutCounter = timeout;

        if (currentInteraction != null)
        {
            if (!start.HasValue)
            {
                CallStart = System.DateTime.Now;
            }
            else
            {
                CallStart = start.Value;
            }

            ZalriRex.ACD.ACD.Monitoring.Log(String.Format(ResourceText.A(1020), AgentId, interaction.MainSkill), ResourceText.A(212));

            return;
        }

        ZalriRex.ACD.ACD.Monitoring.Log(String.Format(ResourceText.A(1252), AgentId), ResourceText.A(212));
    }

    internal bool IsAgentDistributing
    {
        get { return isDistributing; }
        set
        {
            SetAvailable(value, DateTime.Now);
        }
    }

    /// <summary>
    /// Turning distribution off keeps the old lastMessageSent stamp.
    /// </summary>
    internal void SetAvailable(bool val, DateTime now)
    {
        isDistributing = val;
        if (isDistributing)
        {
            lastMessageSent = now;
        }
    }

    internal string AgentPhone
    {
        get { return agentPhone; }
        set { agentPhone = value; }
    }

    internal string AgentId
    {
        get { return tag; }
    }

    internal string Account
    {
        get { return account; }
    }

    internal AgentState State
    {
        get { return state; }
        set
        {
            // If the agent was Available, the elapsed spell is banked in truncated whole seconds:
            // Available from 10:00:00 and set Busy at 10:00:45.7 adds 45. Setting Available while
            // already Available banks the spell and restarts it.
            DateTime now = System.DateTime.Now;

            // Track active/idle times
            if (state == AgentState.Available)
            {
                activeSeconds += (int)now.Subtract(stateChangedTime).TotalSeconds;
            }

            // Update last state changed time
            stateChangedTime = now;

            // Update to new state
            state = value;

            // Determine if new state is active
            if (state == AgentState.Available)
            {
                // Track when agent went active
                activeStartTime = now;
            }
        }
    }

    internal string LastUpdatedByAgent
    {
        get { return updatedFromAgent; }
        set { updatedFromAgent = value; }
    }

    internal bool AddViewer
    {
        get { return addView; }
        set { addView = value; }
    }

    internal bool IsSuspended
    {
        get { return isSuspended; }
        set { isSuspended = value; }
    }

    internal MediaType Available
    {
        get { return asMediaTypes; }
        set { asMediaTypes = value; }
    }

    internal float GetSkillLevel(string skillName)
    {
        float lvl;
        if (skills.TryGetValue(skillName, out lvl))
        {
            return lvl;
        }
        // -1 marks a missing skill, so callers can tell it apart from a real level of 0.
        return -1;
    }

    internal string AgentSkills
    {
        get
        {
            // Each pair is formatted with a resource format and joined with a resource separator,
            // in dictionary enumeration order.
            List<string> sks = new List<string>();

            foreach (KeyValuePair<String, float> pair in skills)
            {
                sks.Add(String.Format(ResourceText.A(1486), pair.Key, pair.Value));
            }
            return string.Join(ResourceText.A(209), sks.ToArray());
        }
    }

    internal String[] AgentTeam
    {
        get
        {

            List<string> ret = new List<string>();
            // Ids of routed memberships only, in membership order.
            for (int i = 0; i < agentTeams.Count; i++)
            {
                if (agentTeams[i].IsRouted == true)
                {
                    ret.Add(agentTeams[i].Team.Id);
                }
            }
            return ret.ToArray();
        }
    }

    internal void ExpireReason()
    {
        if (!string.IsNullOrEmpty(resenting))
        {
            // Logs and clears the resend agent 600 seconds after it was set.
            if (System.DateTime.Now.Subtract(resentingTime).TotalSeconds > 600)
            {
                ZalriRex.ACD.ACD.Monitoring.Log(string.Format(ResourceText.A(1505), tag, resenting), ResourceText.A(212));
                resenting = null;
            }
        }
    }

    internal void LoadFrom(Dictionary<string, Team> teams, ZalriRex.Admin.Agent agent)
    {
        Team thisTeam;

        // Check if agent is valid
        if (agent == null)
        {
            ZalriRex.ACD.ACD.Monitoring.Log(ResourceText.A(1622), ResourceText.A(212));
            return;
        }

        // Reset idle loop interval
        idleTimeLoop = 1;

        // Save agent account number
        account = agent.Account;

        // Save old agent teams
        List<string> saveTeams = new List<string>();
        List<string> unSaveTeams = new List<string>();
        for (int i = 0; i < agentTeams.Count; i++)
        {
            if (agentTeams[i].IsRouted == true)
            {
                saveTeams.Add(agentTeams[i].Team.Id);
            }
            else
            {
                unSaveTeams.Add(agentTeams[i].Team.Id);
            }
        }

        // Update teams from agent
        agentTeams = new List<TeamMembership>();
        for (int i = 0; i < agent.AgentTeams.Count; i++)
        {
            // On a miss TryGetValue sets thisTeam to null, so unknown team ids are logged and
            // skipped.
            teams.TryGetValue(agent.AgentTeams[i].TeamId, out thisTeam);

            // Verify the destination is real or log an error
            if (thisTeam != null)
            {
                var addTeam = new TeamMembership(thisTeam, agent.AgentTeams[i].BaseLevel);
                
                // Check for temporary team assignments
                if (saveTeams.Contains(thisTeam.Id))
                {
                    addTeam.IsRouted = true;
                }

                // Mark teams not previously unrouted as permanent
                if (!unSaveTeams.Contains(thisTeam.Id))
                {
                    addTeam.IsPermanent = true;
                }

                agentTeams.Add(addTeam);
            }
            else
            {
                ZalriRex.ACD.ACD.Monitoring.Log(string.Format(ResourceText.A(1719), agent.AgentTeams[i].TeamId), ResourceText.A(212));
            }
        }

        // Add skills
        Dictionary<string, float> us = new Dictionary<string, float>();
        for (int i = 0; i < agent.AgentSkills.Count; i++)
        {
            try
            {
                us.Add(agent.AgentSkills[i].SkillId, agent.AgentSkills[i].Level);
            }
            catch
            {
            }
        }
        for (int i = 0; i < agent.AgentLanguages.Count; i++)
        {
            try
            {
                us.Add(agent.AgentLanguages[i].LanguageId, agent.AgentLanguages[i].Level);
            }
            catch
            {
            }
        }
        // The dictionary is replaced as a whole, so skills that no longer appear in the agent
        // record are gone.
        this.skills = us;
    }

    // What the ACD's passes keep on the agent: forced picks, the distribution key, the items
    // distributed and requested, and whether the agent is idle (may take a key).
    internal bool PausedAvailable { get; set; }
    internal bool PickNext { get; set; }
    internal bool PickUrgent { get; set; }
    internal string DistributionKey { get; set; }
    internal string DistributedItemId { get; set; }
    internal string RequestedItemId { get; set; }
    /// <summary>
    /// Defaults to true, so a new record is treated as idle.
    /// </summary>
    internal bool IsIdle { get; set; } = true;

    /// <summary>
    /// Time of the last State assignment.
    /// </summary>
    internal DateTime StateTime
    {
        get { return stateChangedTime; }
    }

    internal string Description
    {
        get { return account; }
    }
}
