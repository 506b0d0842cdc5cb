using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.SMS.Library.Database.Repositories;
using DorviLia.SMS.Library.Models;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.SMS.Library
{
    /// <summary>
    /// Handles all checking and analyzing of data from multiple sources to determine if a room may be empty
    /// </summary>
    public class UnbookRoomAnalyzer
    {
        ILogger<UnbookRoomAnalyzer> logger;
        ApplicationSettings appSettings;

        public UnbookRoomAnalyzer(ILogger<UnbookRoomAnalyzer> logger, ApplicationSettings appSettings)
        {
            this.logger = logger;
            this.appSettings = appSettings;
        }

        /// <summary>
        /// Compare the current UTC time to the meeting time to determine if a meeting is in progress and has
        /// not yet ended. Takes into account how far into the meeting
        /// it is via unbook setting MinimumMeetingDurationMinutes <see cref="UnbookingPolicy.UnbookConditionMinimumMeetingDurationMinutes"/>
        /// </summary>
        /// <param name="scheduledMeeting"></param>
        /// <returns></returns>
        public bool MeetingIsCurrentAndOverMinimumDuration(ScheduledMeeting scheduledMeeting)
        {
            var endpoint = appSettings.endpoints.FirstOrDefault(x => x.Alias.EqualsIgnoreCase(scheduledMeeting.meeting.CalendarOriginId));
            if (endpoint == null || endpoint.UnbookingPolicy == null) return false;

            var minimumMeetingDurationMinutes = endpoint.UnbookingPolicy.UnbookConditionMinimumMeetingDurationMinutes;

            if (minimumMeetingDurationMinutes <= 0)
            {
                minimumMeetingDurationMinutes = 10;
            }

            TimeSpan minimumMeetingDuration = TimeSpan.FromMinutes(minimumMeetingDurationMinutes);

            if (DateTime.UtcNow < scheduledMeeting.meeting.starttime.Add(minimumMeetingDuration) || 
                DateTime.UtcNow > scheduledMeeting.meeting.endtime)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Analze the sensor values returned from Icontrol Command Centre
        /// </summary>
        /// <param name="recentSensorData"></param>
        /// <returns></returns>
        public AnalyzeResult AnalyzeSensorValues(List<SensorData> recentSensorData)
        {
            if (recentSensorData.Select(x => x.CalendarId).Distinct().Count() > 1)
            {
                throw new ArgumentException("This method takes sensor data for a single calendar id");
            }

            recentSensorData = recentSensorData.OrderByDescending(x => x.SensorTime).ToList();

            var peopleCountData = recentSensorData.Where(x => x.SensorType == "peoplecount").ToList();

            if (!peopleCountData.Any())
            {
                //Seems that there is no People count data
                return AnalyzeResult.Inconclusive;
            }
            else
            {
                return AnalyzePeopleCountValues(peopleCountData);
            }
        }

        AnalyzeResult AnalyzePeopleCountValues(List<SensorData> recentPeopleCountData)
        {
            if (recentPeopleCountData.Select(x => x.CalendarId).Distinct().Count() > 1)
            {
                throw new ArgumentException("This method takes sensor data for a single calendar id");
            }

            var calendarId = recentPeopleCountData.First().CalendarId;

            if (recentPeopleCountData.Any(x => x.SensorType != "peoplecount"))
            {
                throw new ArgumentException();
            }

            var endpoint = appSettings.endpoints.FirstOrDefault(x => x.Alias.EqualsIgnoreCase(calendarId));

            if (endpoint == null || endpoint.UnbookingPolicy == null) return AnalyzeResult.Inconclusive;

            //Get configure values
            double peopleCountThreshold = 0.05;
            var peopleCountWindowMinutes = 10;

            if (endpoint.UnbookingPolicy.UnbookConditionPeopleCountWindowMinutes > 0)
            {
                peopleCountWindowMinutes = endpoint.UnbookingPolicy.UnbookConditionPeopleCountWindowMinutes;
            }

            var emptyRoomAverageTimeWindow = TimeSpan.FromMinutes(peopleCountWindowMinutes);

            if (endpoint.UnbookingPolicy.UnbookConditionPeopleCountThreshold > 0)
            {
                peopleCountThreshold = endpoint.UnbookingPolicy.UnbookConditionPeopleCountThreshold;
            }

            var windowEnd = DateTime.UtcNow;
            DateTime windowStart = windowEnd.Subtract(emptyRoomAverageTimeWindow);

            if (!recentPeopleCountData.Any(x => x.SensorTime <= windowStart))
            {
                //We don't have enough data to make a decision on if the room is empty or not
                //So just return Inconclusive

                return AnalyzeResult.Inconclusive;
            }

            //We have enough data to give us the average for the window, so let's do that

            var peopleCount = GetAveragePeopleCountValue(recentPeopleCountData, windowStart, windowEnd);

            if (double.IsNaN(peopleCount))
            {
                //The computation of the average did not succeed
                return AnalyzeResult.Inconclusive;
            }
            else
            {
                //If average people count has not passed the configured advanced people count threshold,
                //the room is considered empty
                if (peopleCount > peopleCountThreshold)
                {
                    return AnalyzeResult.PresenceDetected;
                }
                else
                {
                    return AnalyzeResult.EmptyRoomDetected;
                }
            }
        }

        double GetAveragePeopleCountValue(List<SensorData> peopleCountSensorData, DateTime windowStart, DateTime windowEnd)
        {
                if (peopleCountSensorData.Any(x => x.SensorType != "peoplecount"))
            {
                throw new ArgumentException();
            }

            //Build up the people count value timeline. This is a consolidated view of how many people have been
            //present in the room across the requested time window. This will be used to calculate the 
            //weighted average

            var valueTimeline = GetValueTimeline(peopleCountSensorData, windowStart, windowEnd);

            if (valueTimeline.Any(x => x.Value < 0))
            {
                //If any of the values is negative, it indicates an error obtaining
                //the data, so the average caculation fails
                return double.NaN;
            }

            //calculate people count average
            double averagePeopleCountValue = valueTimeline.Select(x => x.Value * x.DurationSeconds).Sum() / ((windowEnd - windowStart).TotalSeconds);

            valueTimeline.Reverse();

            logger.JalviviaDebug($"People count value {averagePeopleCountValue} for {peopleCountSensorData.First().CalendarId} based on {String.Join(", ", valueTimeline)}");

            return averagePeopleCountValue;
        }

        List<TimeBasedValue> GetValueTimeline(List<SensorData> peopleCountSensorData, DateTime windowStart, DateTime windowEnd)
        {
            var withinWindow = peopleCountSensorData.Where(x => x.SensorTime > windowStart).ToList();
            var withinDurationBeforeWindow = peopleCountSensorData.FirstOrDefault(x => x.SensorTime <= windowStart);
            List<TimeBasedValue> valueTimeline = new List<TimeBasedValue>();

            for (int i = 0; i < withinWindow.Count; i++)
            {
                TimeBasedValue tbv = new TimeBasedValue
                {
                    Value = Int32.Parse(withinWindow[i].Value)
                };

                if (i == 0) //calculate 'this'
                {
                    tbv.Start = withinWindow[i].SensorTime;
                    tbv.End = windowEnd;
                }
                else //calculate from 'this' to 'next'
                {
                    tbv.Start = withinWindow[i].SensorTime;
                    tbv.End = withinWindow[i - 1].SensorTime;
                }

                valueTimeline.Add(tbv);
            }
            if (withinDurationBeforeWindow != null)
            {
                valueTimeline.Add(new TimeBasedValue
                {
                    Value = Int32.Parse(withinDurationBeforeWindow.Value),
                    Start = windowStart,
                    End = withinWindow.LastOrDefault()?.SensorTime ?? windowEnd
                });
            }

            return valueTimeline;
        }

        public class TimeBasedValue
        {
            public int Value;
            public DateTime Start;
            public DateTime End;

            public int DurationSeconds => (int)(End - Start).TotalSeconds;

            public override string ToString()
            {
                return $"{Value} from {Start:T} to {End:T}";
            }
        }
    }
}
