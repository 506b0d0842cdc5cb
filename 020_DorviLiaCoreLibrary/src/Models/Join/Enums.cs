namespace DorviLia.Core.Library.Models.Join;

using System.ComponentModel;

/// <summary>
/// Describes the types of an operation that can be performed for a Participant meeting in the repo database
/// </summary>
public enum ParticipantMeetingOperationEnum
{
  /// <summary>
  /// Add this operation will add a new Participant Meeting item to DB
  /// </summary>    
  [Description(@"Add")]
  Add,

  /// <summary>
  /// Update existing records
  /// </summary>    
  [Description(@"Update")]
  Update,

  /// <summary>
  /// Deletes existing Participant Meeting item record in the DB, typically records are 
  /// marked as deleted rather than actually removing the record from DB
  /// </summary>    
  [Description(@"Delete")]
  Delete
}

/// <summary>
/// Represents the current state of the Scheduled Participant in the system.
/// </summary>
/// <remarks>Use this enumeration to track the connection or availability status of a participant within a
/// scheduled event or session.</remarks>
public enum ScheduledParticipantStateEnum
{
  /// <summary>
  /// The participant is connected and able to communicate.
  /// </summary>
  [Description(@"Connected")]
  Connected,

  /// <summary>
  /// The participant is not currently connected.
  /// </summary>
  [Description(@"Disconnected")]
  Disconnected,

  /// <summary>
  /// The participant is attempting to connect.
  /// </summary>
  [Description(@"Connecting")]
  Connecting,

  /// <summary>
  /// The participant is ignored
  /// </summary>
  [Description(@"Ignored")]
  Ignored,

  /// <summary>
  /// The participant's connection was aborted.
  /// </summary>
  [Description(@"Aborted")]
  Aborted,

  /// <summary>
  /// The participant is idle.
  /// </summary>
  [Description(@"Idle")]
  Idle,
}

/// <summary>
/// Determines how to handle the Scheduled meeting upon updating the repo DB
/// </summary>
public enum MeetingChangeTypeEnum
{
  /// <summary>
  /// Performs add operation of Scheduled meeting without updating existing meeting.
  /// </summary>    
  [Description(@"Add")]
  Add,

  /// <summary>
  /// Updates existing Scheduled meeting system metadata records in the DB (replaces existing data).
  /// If the Scheduled meeting record does not exist it will add a new record
  /// </summary>    
  [Description(@"Update")]
  Update,

  /// <summary>
  /// Deletes Scheduled meeting system metadata record from the DB. 
  /// Records are typically marked as deleted rather than actually removing the record from DB
  /// </summary> 
  [Description(@"Delete")]
  Delete,
}

/// <summary>
/// Represents the current state of the scheduled meeting.
/// </summary>
/// <remarks>Use this enumeration to track the meeting's progression from creation through completion or
/// cancellation.</remarks>
public enum ScheduledMeetingStateEnum
{
  /// <summary>
  /// Scheduled meeting is pending
  /// </summary>
  [Description(@"Pending")]
  Pending,

  /// <summary>
  /// Scheduled meeting is starting currently
  /// </summary>
  [Description(@"Starting")]
  Starting,

  /// <summary>
  /// Scheduled meeting has started.
  /// </summary>
  [Description(@"Started")]
  Started,

  /// <summary>
  /// Scheduled meeting has failed
  /// </summary>
  [Description(@"Failed")]
  Failed,

  /// <summary>
  /// Scheduled meeting has ended
  /// </summary>
  [Description(@"Ended")]
  Ended,

  /// <summary>
  /// Scheduled meeting has been cancelled
  /// </summary>
  [Description(@"Cancelled")]
  Cancelled
}
