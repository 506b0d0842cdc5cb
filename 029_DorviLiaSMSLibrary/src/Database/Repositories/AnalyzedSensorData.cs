/*
 * Row shape for the synergyjoin.AnalyzedSensorData table, holding an analysis result string linked
 * to a calendar and a scheduled meeting, with creation and update timestamps.
 */
using System;
using Dapper;
using DorviLia.SMS.Library.Database.Repositories;
using DorviLia.SMS.Library.Models;
using DorviLia.Appliance.Core.Library;

namespace DorviLia.SMS.Library.Database.Repositories;

public class AnalyzedSensorData
{
    public string Id { get; set; }
    public string AnalyzeResult { get; set; }
    public string CalendarId { get; set; }
    public string ScheduledMeetingId { get; set; }
    public DateTime Created { get; set; }
    public DateTime Updated { get; set; }
}
