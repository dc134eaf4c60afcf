/*
 * Declares plain data shapes with no behaviour: two structs whose public string fields group
 * related text values, and a set of enums whose members each list field names for one kind of
 * record. As structs, TableNames and PrefixContactType are copied on assignment, and every field
 * stays null until it is set. Each enum member takes a consecutive integer from zero in
 * declaration order, so inserting or reordering members shifts the values of every later member.
 */
using System;

namespace ZalriRex.Data
{
  /// <summary>
  /// A default instance holds null in all fifteen fields, so each one needs a value before it is
  /// read.
  /// </summary>
  public struct TableNames
  {
    public string Contacts;
    public string Agents;
    public string AgentState;
    public string AgentAction;
    public string IVR;
    public string IvrInfo;
    public string Overflow;
    public string Queue;
    public string ContactTopic;
    public string Consult;
    public string Reconnect;
    public string ContactUserData;
    public string LogEvent;
    public string RecordingEvents;
    public string SoftphoneStats;
  }

  /// <summary>
  /// Holds five string fields, one per contact kind, and like TableNames they all start as null.
  /// </summary>
  public struct PrefixContactType
  {
    public string Inbound;
    public string Outbound;
    public string OutboundTrails;
    public string EMail;
    public string Chat;
  }

  #region ENUMS

  /// <summary>
  /// Values run from Ident at 0 to Extension at 10, so StateId is 8 because eight members come
  /// before it.
  /// </summary>
  public enum AgentStatesDatabaseFields
  {
    Ident, ServerId, SiteId, AgentId, DateTime, DateTimeString, TimeZone, Duration, StateId, Data, Extension
  }
  /// <summary>
  /// The first eight members match AgentStatesDatabaseFields, so ActionId takes 8, the slot StateId
  /// holds there.
  /// </summary>
  public enum AgentActionsDatabaseFields
  {
    Ident, ServerId, SiteId, AgentId, DateTime, DateTimeString, TimeZone, Duration, ActionId, ContactId, DurationUsefull, TeamId, Extension, Voice, Mail, Chat
  }
  public enum AgentDatabaseFields
  {
    Ident, ServerId, SiteId, AgentId, DateTime, DateTimeString, TimeZone, DurationState, DurationAct, ActionId, StateId, ContactId, Data, StateChange, DurationActionUsefull, TeamId, Extension
  }
  /// <summary>
  /// Names keep their spelling as written, including lower-case duration and Endstate, and ToString
  /// returns that exact text.
  /// </summary>
  public enum IVRDatabaseFields
  {
    Ident, DateTime, DateTimeString, TimeZone, ContactId, IVRType, IvrId, duration, Endstate
  }
  public enum IVRInfoDatabaseFields
  {
    Id, IvrId, DateTime, DateTimeString, TimeZone, Duration, Property, Value
  }
  public enum LogEventDatabaseFields
  {
    Id, DateTimeValue, DateTimeString, TimeZone, LocalDateTime, LocalDateGroup, UserId, LogId, Category, Type, Message
  }
  public enum RecordingEventsDatabaseFields
  {
    Id, DateTimeValue, DateTimeString, TimeZone, LocalDateTime, LocalDateGroup, UserId, ContactId, RecordingId, LogId, Category, Type, Message
  }
  public enum OverflowDatabaseFields
  {
    Ident, DateTime, DateTimeString, TimeZone, ContactId, OriginatorTypeId, OriginatorId, OverflowConditionId, OverflowConditionValue, OverflowReactionId, OverflowReactionValue
  }
  public enum QueueDatabaseFields
  {
    Ident, DateTime, DateTimeString, TimeZone, ContactId, QueueId, Duration, Reason, QueueTypeId, Sequence, Abandoned, RespectingSLATime
  }
  public enum ConsultDatabaseFields
  {
    Id, ContactId, Destination, DateTimeValue, DateTimeString, TimeZone, Connected, DiallingDuration, Transfered, ConsultDuration, Originator, RecordingId, IsForward, ConferenceDuration, FirstConsultedAgentAction
  }
  public enum ReconnectDatabaseFields
  {
    Id, ContactId, Destination, DateTimeValue, DateTimeString, TimeZone, Originator, RecordingId, LastRecordingSuffix, EndReason
  }
  public enum ContactUserDataDatabaseFields
  {
    Id, Memo, RecScoreOriginator, RecScoreDateTimeUtc, RecScoreTimeZone, RecScore, RecCommentOriginator, RecCommentDateTimeUtc, RecCommentTimeZone, RecComment
  }
  public enum TopicDatabaseFields
  {
    Ident, ContactId, TopicId, Topic, Logic, MoneyValue, MoneySymbol, Quantity, Comment, OriginatorId, OriginatorType, LanguageId, IsContactQualififcation, Positive, Argued
  }
  public enum SoftphoneStatsDatabaseFields
  {
    Ident, ServerId, SiteId, AgentId, DateTime, DateTimeString, TimeZone, ActionId, ContactId, SoftphoneSession, QualityLevel, AvgInputBitRate, AvgOutputBitRate, AvgJitter, AvgLoss, MaxJitter, MaxLoss
  }

  #endregion
}
