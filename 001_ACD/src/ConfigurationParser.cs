/*
 * Holds the routing configuration objects. A Team carries a level and a list of ThresholdBonus
 * rules, a TeamMembership ties an agent to a Team with its own base level and flags, and a rule
 * can be gated by a PlanningGate. A PlanningGate caches the open/closed answer from AdminAccess
 * until the next check time that AdminAccess returns. Refresh must run before Evaluate, because
 * Evaluate returns the factor that Refresh last set.
 */
using System;
using System.Collections.Generic;

using ZalriRex.Admin;
using ZalriRex.ACD;

sealed class PlanningGate
{
    private String tag;
    private AdminAccess admin;
    private DateTime nextTime;
    private bool open;

    public PlanningGate(String s, AdminAccess a)
    {
        tag = s;
        admin = a;
        nextTime = DateTime.MinValue;
        open = true;
    }

    internal String Tag
    {
        get { return tag; }
    }

    /// <summary>
    /// Makes the next IsOpenAt query AdminAccess again.
    /// </summary>
    internal void ResetCheck()
    {
        nextTime = DateTime.MinValue;
    }

    /// <summary>
    /// Because nextTime starts at MinValue, the first call always queries; later calls query only
    /// once now reaches the returned nextTime.
    /// </summary>
    internal bool IsOpenAt(DateTime now)
    {
        if (now >= nextTime)
        {
            open = admin.IsPlanningOpen(tag, now, out nextTime);
        }
        return open;
    }
}

sealed class ThresholdBonus
{
    private float priority;
    private float factor;
    private Queue queue;
    private PlanningGate planning;
    private float minTimeInQueue;
    private float maxTimeInQueue;

    internal ThresholdBonus(Queue q, float pri, PlanningGate state, float mintime, float maxtime)
    {
        queue = q;
        priority = pri;
        planning = state;
        minTimeInQueue = mintime;
        maxTimeInQueue= maxtime;
    }

    internal float Factor
    {
        get { return factor; }
    }

    internal PlanningGate Planning
    {
        get { return planning; }
    }

    internal Queue Queue
    {
        get { return queue; }
    }

    /// <summary>
    /// With no gate, or with the gate open, the factor is the priority; otherwise it is 0.
    /// </summary>
    internal void Refresh(DateTime now)
    {
        if (planning != null)
        {
            if (!planning.IsOpenAt(now))
            {
                factor = 0;
                return;
            }
        }
        factor = priority;
    }

    /// <summary>
    /// A negative bound leaves that side open. For min -1 and max 30, a time of 20 gives 0 and 40
    /// gives the factor. For max -1 and min 60, a time of 90 gives 0. With both bounds set, max 10
    /// and min 60, a time of 30 gives the factor.
    /// </summary>
    internal float Evaluate(float TimeInQueue)
    {

        if (maxTimeInQueue < 0)
        {

            if (minTimeInQueue > 0 &&  minTimeInQueue < TimeInQueue)
            {
                return 0;
            }

            return factor;
        }

        if (minTimeInQueue < 0)
        {
            if (maxTimeInQueue > TimeInQueue)
            {
                return 0;
            }

            return factor;
        }

        if (maxTimeInQueue > TimeInQueue || minTimeInQueue < TimeInQueue)
        {
            return 0; 
        }
        return factor;

    }
}

sealed class Team
{
    private string id;
    private float weight;
    private string tagName;
    private List<ThresholdBonus> rules = new List<ThresholdBonus>();

    internal Team(string name, string tag, float rl)
    {
        id = name;
        weight = rl;
        tagName = tag;
    }

    internal void SetLevel(float level)
    {
        weight = level;
    }

    /// <summary>
    /// Replaces the list reference, so the caller's list becomes the team's rules.
    /// </summary>
    internal void SetRules(List<ThresholdBonus> r)
    {
        rules = r;
    }

    internal List<ThresholdBonus> Rules
    {
        get
        {
            return rules;
        }
    }

    internal string TagName
    {
        get { return tagName; }
    }

    internal float Level
    {
        get { return weight; }
    }

    internal string Id
    {
        get { return id; }
    }
}

sealed class TeamMembership
{
    private Team team;
    private float baseLevel;
    private bool isRouted;
    private bool isPermanent;

    /// <summary>
    /// A new membership starts unrouted and not permanent.
    /// </summary>
    internal TeamMembership(Team t, float level)
    {
        team = t;
        baseLevel = level;
        isRouted = false;
    }

    internal Team Team
    {
        get { return team; }
    }

    internal float BaseLevel
    {
        get { return baseLevel; }
    }

    internal bool IsRouted
    {
        get { return isRouted; }
        set { isRouted = value; }
    }

    internal bool IsPermanent
    {
        get { return isPermanent; }
        set { isPermanent = value; }
    }

    /// <summary>
    /// Whether the agent's tokens allow the team (all teams while no tokens came): the items it
    /// may pick are listed from eligible teams only.
    /// </summary>
    internal bool Eligible { get; set; } = true;
}
