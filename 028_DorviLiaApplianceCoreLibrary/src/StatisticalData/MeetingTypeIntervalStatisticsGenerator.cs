/*
 * Counts meetings by basic meeting type for yesterday (UTC) and for the seven days ending
 * yesterday. The same grouped query runs twice with different start bounds. Both results are
 * wrapped as "day" and "week" interval records, and StatisticalDataWriter stores them as one JSON
 * payload of type "platformutilization".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using DorviLia.Appliance.Core.Library.Models.StatisticalData;

namespace DorviLia.Appliance.Core.Library.StatisticalData;

public class MeetingTypeIntervalStatistics
{
  public string Interval { get; set; }
  public DateTime IntervalStart { get; set; }
  public List<MeetingTypeStatistics> MeetingTypes { get; set; }
}

public class MeetingTypeStatistics
{
  public string MeetingType { get; set; }
  public int Count { get; set; }
}

public class MeetingTypeStatisticsGenerator
{
  private readonly IDbConnectionFactory _dbConnectionFactory;
  private readonly StatisticalDataWriter _statisticalDataWriter;

  public MeetingTypeStatisticsGenerator(IDbConnectionFactory dbConnectionFactory, StatisticalDataWriter statisticalDataWriter)
  {
    _dbConnectionFactory = dbConnectionFactory;
    _statisticalDataWriter = statisticalDataWriter;
  }

  public void CalculateStatistics()
  {
    using (var conn = _dbConnectionFactory.GetDbConnection())
    {
      // Empty and NULL types are both labelled 'Other', but grouping is on the raw column, so the
      // result can hold two separate 'Other' rows.
      string sqlCommand = @"
                  SELECT COALESCE(CASE WHEN basicmeetingtype = '' THEN NULL ELSE basicmeetingtype END, 'Other') AS meetingtype,
                         COUNT(*) AS count FROM synergypitbull.mv_meetinggraphs
                  WHERE minstartat BETWEEN @start AND @end
                  GROUP BY basicmeetingtype";

      // Only the date part of this value is used, and the time of day is dropped below.
      var yesterdaySevenAM = DateTime.UtcNow.AddDays(-1);

      var dayStart = new DateTime(yesterdaySevenAM.Year, yesterdaySevenAM.Month, yesterdaySevenAM.Day, 0, 0, 0);
      // BETWEEN is inclusive, so the window runs from midnight to 23:59:59 of that date.
      var dayEnd = new DateTime(yesterdaySevenAM.Year, yesterdaySevenAM.Month, yesterdaySevenAM.Day, 23, 59, 59);

      var dayData = conn.Query<MeetingTypeStatistics>(sqlCommand, new { start = dayStart, end = dayEnd });

      // Six days before dayStart through dayEnd gives seven whole days. For a run on day D, the
      // window runs from D-7 00:00:00 to D-1 23:59:59.
      var weekStart = dayStart.AddDays(-6);
      var weekData = conn.Query<MeetingTypeStatistics>(sqlCommand, new { start = weekStart, end = dayEnd });

      List<MeetingTypeIntervalStatistics> intervalStats = [
        new MeetingTypeIntervalStatistics() { Interval = "day", IntervalStart = dayStart, MeetingTypes = dayData.ToList() },
        new MeetingTypeIntervalStatistics() { Interval = "week", IntervalStart = weekStart, MeetingTypes = weekData.ToList() }
      ];

      _statisticalDataWriter.WriteData("platformutilization", intervalStats);
    }
  }
}
