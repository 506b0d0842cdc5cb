/*
 * Queries public NTP servers over UDP for the current UTC time and grades how far the appliance's
 * clock differs from it. NetworkTimeClient steps through a shared list of host names, starting
 * from a random position. For each name it resolves the host, sends one 48-byte client request and
 * turns the reply's transmit timestamp into a DateTime. The first reply becomes a TimeStatusinfo
 * holding the device's UTC reading, the server time and the device's local time, from which the
 * deviation, its grade against two second thresholds and the log texts are derived.
 * GetAndCompareDateTime_safeWithLogging wraps this path, logs the grade or the failure, and
 * returns null when no server answered.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Core.Library.Log.ModernLog;
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace DorviLia.Appliance.Core.Library.DateAndTime
{
    public class NetworkTimeClient
    {
        readonly Microsoft.Extensions.Logging.ILogger<NetworkTimeClient> _logger;
        /// <summary>
        /// The logger records lookup failures and is handed to each TimeStatusinfo, which logs the
        /// grade messages.
        /// </summary>
        public NetworkTimeClient(Microsoft.Extensions.Logging.ILogger<NetworkTimeClient> logger)
        {
            _logger = logger;
            // Seeding with the current millisecond gives one of at most 1000 sequences, and only
            // the first draw is used, as the starting index.
            Random rand = new Random(DateTime.UtcNow.Millisecond);
            // Because getServer increments before use, the first server queried is the one after
            // this index; with three names, an index of 2 wraps to 0.
            lastSrv = (uint)rand.Next(0, srvs.Length);
        }

        /// <summary>
        /// Public and static, so every instance shares the same list. The attempt budget in
        /// GetAndCompareDateTime scales with its length.
        /// </summary>
        public static string[] srvs = new string[] { "time.nist.gov", "no.pool.ntp.org", "fr.pool.ntp.org"};

        /// <summary>
        /// Milliseconds each UDP receive may wait before it throws.
        /// </summary>
        private const int requestTimeout = 3000;
        /// <summary>
        /// With three names this allows 15 attempts in total.
        /// </summary>
        private const int timesForEachServer = 5;
        /// <summary>
        /// Byte offset of the transmit timestamp in a 48-byte NTP reply.
        /// </summary>
        private const byte offTime = 40;
        private uint lastSrv = 0;

        /// <summary>
        /// Advances the rotation index and returns the first address the name resolves to. Returns
        /// null when the lookup times out, fails or yields no addresses. A failing name is not
        /// retried within this call; the next call moves on to the next name.
        /// </summary>
        private IPAddress? getServer()
        {
            lastSrv += 1;
            // Keeps the index in 0..Length-1, so successive calls cycle through every name.
            lastSrv %= (uint)srvs.Length;
            try
            {
                // Wait returns false if the asynchronous lookup has not finished within one
                // second. A faulted lookup makes Wait throw, and the catch below logs it.
                var okgetDns = System.Net.Dns.GetHostEntryAsync(srvs[lastSrv]).Wait(1000);
                if (okgetDns == true)
                {
                    // Resolves the same name again synchronously; the asynchronous result serves
                    // only as a one-second completion check.
                    var ipAddresses = System.Net.Dns.GetHostEntry(srvs[lastSrv]).AddressList;
                    if (ipAddresses == null || ipAddresses.Length == 0)
                    {
                        // Thrown only to reach the catch below, which logs it and falls through to
                        // null.
                        throw new NoServerFoundException("no ip found");
                    }
                    else
                    {
                        // Only the first address is returned, in the order the resolver gave.
                        return ipAddresses[0];
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.JalviviaInformation("NTP server lookup failed. For: " + srvs[lastSrv] + " ex: " + ex.Message);
            }
            // Reached after a timed-out lookup, which writes no log entry, and after a logged
            // failure.
            return null;
        }
        /// <summary>
        /// Makes up to srvs.Length × timesForEachServer attempts, each on the next name, and
        /// returns on the first reply. A failed lookup or socket error uses up one attempt with no
        /// delay. Throws NoServerFoundException once every attempt has failed.
        /// </summary>
        public TimeStatusinfo GetAndCompareDateTime()
        {
            for (int i = 0; i < (srvs.Length * timesForEachServer); i++)
            {
                IPAddress? ipAddr = null;
                try
                {
                    ipAddr = getServer();
                    if (ipAddr != null)
                    {
                        // Create endpoint
                        var ep = new IPEndPoint(ipAddr, 123);
                        // Create socket and set timeout
                        using var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                        // If no reply arrives, Receive throws after 3 s and the catch moves on to
                        // the next attempt.
                        s.ReceiveTimeout = requestTimeout;
                        // Connecting a UDP socket fixes its default peer, so Send and Receive need
                        // no address and datagrams from other peers are not received.
                        s.Connect(ep);

                        // Create and send NTP-request package, we're using NTP v4
                        var ntpData = new byte[48];
                        // 0x23 packs leap indicator 0, version 4 and mode 3 (client) into the
                        // first header byte.
                        ntpData[0] = 0x23; //35
                        for (int jj = 1; jj < 48; jj++)
                            ntpData[jj] = 0;
                        s.Send(ntpData);

                        // The reply overwrites the request in the same 48-byte buffer.
                        s.Receive(ntpData);

                        // Both device readings are taken right after the reply arrives. This UTC
                        // value comes from the device's own clock and is passed as the first,
                        // device, argument of TimeStatusinfo; the server time goes second.
                        DateTime internetUtcTime = DateTime.UtcNow;
                        DateTime localDeviceTime = DateTime.Now;

                        // Because some fucking references are still using 32-bit time (number of seconds since 1900-01-01),
                        byte[] intPartByte = { ntpData[offTime + 3], ntpData[offTime + 2], ntpData[offTime + 1], ntpData[offTime + 0] };
                        // Bytes 40–47 hold 32-bit seconds, then a 32-bit fraction, in NTP's
                        // big-endian order. Both arrays list them reversed so BitConverter reads
                        // them correctly on a little-endian machine.
                        byte[] fractPartByte = { ntpData[offTime + 7], ntpData[offTime + 6], ntpData[offTime + 5], ntpData[offTime + 4] };

                        // Whole seconds since 1900 scaled to milliseconds; casting to long before
                        // multiplying keeps the product out of 32-bit range.
                        var intPart = (long)BitConverter.ToUInt32(intPartByte, 0) * 1000;
                        // The fraction counts units of 1/2^32 second, so multiplying by 1000 in
                        // ulong and dividing by 2^32 yields whole milliseconds. For example,
                        // 0x80000000 gives 500 ms, and any remainder is truncated.
                        var fractPart = (long)((BitConverter.ToUInt32(fractPartByte, 0) * 1000UL) / 0x100000000UL);

                        var milliseconds = intPart + fractPart;
                        s.Close();

                        // One millisecond is 10,000 ticks, and the resulting DateTime has
                        // DateTimeKind.Unspecified.
                        var o = new DateTime(1900, 1, 1).AddTicks(milliseconds * 10000);

                        // The thresholds keep their defaults of 120 and 300 seconds.
                        return new TimeStatusinfo(internetUtcTime, o, localDeviceTime, this._logger);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure in this attempt is discarded without logging, and the loop
                    // continues with the next server.
                    ex.Message.ToString();
                }
            }

            // Reached only after every attempt has failed; the wrapper below logs this case as a
            // warning.
            throw new NoServerFoundException("No working NTP-server has been found");
        }

        /// <summary>
        /// Runs the comparison, logs its grade and turns every exception into a log entry. Although
        /// the declared return type is non-nullable, the result is null when the comparison failed,
        /// so callers must check it.
        /// </summary>
        public TimeStatusinfo GetAndCompareDateTime_safeWithLogging()
        {
            TimeStatusinfo? returner = null;

            try
            {
                returner = this.GetAndCompareDateTime();
                // The result is assigned before logging, so if this call throws, the error is
                // logged and the measured status is still returned. The returned text is discarded
                // because it has already been logged.
                returner.ValidateAndLog();
            }
            catch (NoServerFoundException ex)
            {
                this._logger.JalviviaWarning(ex, $"Checking of clock against internet (NTP/NIST-servers) failed. Possibly due to firewalls/no internet access.");
            }
            catch (Exception ex)
            {
                this._logger.JalviviaError(ex, $"Crashed when trying to verify against internet (NTP/NIST-servers) that the clock is running correctly on the appliance.");
            }

            return returner;
        }

        /// <summary>
        /// Signals that no NTP reply could be obtained; the wrapper logs it as a warning rather
        /// than an error.
        /// </summary>
        public class NoServerFoundException : Exception
        {
            public NoServerFoundException(string message) : base(message)
            {
            }
        }

        /// <summary>
        /// Snapshot of one comparison whose properties recompute the deviation, its grade and its
        /// text forms on each access.
        /// </summary>
        public class TimeStatusinfo
        {
           
            #region Local properties

            /// <summary>
            /// A plain ILogger, so the typed logger passed in by NetworkTimeClient is accepted.
            /// </summary>
            private readonly Microsoft.Extensions.Logging.ILogger _logger;
            /// <summary>
            /// Whole-second deviations below this count as LowOk.
            /// </summary>
            private long thresholdInSeconds_OK;
            /// <summary>
            /// Deviations above this count as LargeUnstable; values from the OK threshold up to and
            /// including this one count as Medium.
            /// </summary>
            private long thresholdInSeconds_Unstable;

            /// <summary>
            /// FORMAT FOR DATETIME, dd.MM.yyyy, 15.11.2025, 16:40:50
            /// </summary>
            private const string datetime24 = "dd.MM.yyyy, HH:mm:ss";

            /// <summary>
            /// The first argument is treated as the device clock and the second as the reference,
            /// and this order decides the sign of LocalDeviation. The two thresholds are not
            /// checked against each other.
            /// </summary>
            public TimeStatusinfo(DateTime utcnowDevice, DateTime utcnowInternet, DateTime localnowDevice, Microsoft.Extensions.Logging.ILogger logger, long okThresholdInSeconds = 120, long unstableThresholdInSeconds = 300)
            {
                this._logger = logger;
                this.UtcDevice = utcnowDevice;
                this.UtcNTP = utcnowInternet;
                this.LocalDevice = localnowDevice;
                this.thresholdInSeconds_OK= okThresholdInSeconds;
                this.thresholdInSeconds_Unstable = unstableThresholdInSeconds;
            }

            #endregion

            #region Properties

            /// <summary>
            /// UTC-time on the appliance (device)
            /// </summary>
            public DateTime UtcDevice { get; private set; }

            /// <summary>
            /// UTC-time from NTP-server
            /// </summary>
            public DateTime UtcNTP { get; private set; }

            /// <summary>
            /// Local time on appliance(device)
            /// </summary>
            public DateTime LocalDevice { get; private set; }

            /// <summary>
            /// Difference in datetime between NTP and device.
            /// </summary>
            public TimeSpan LocalDeviation
            {
                get
                {
                    // Positive when the device clock is behind the server: a server time of
                    // 12:00:10 and a device time of 12:00:00 give +10 s.
                    return UtcNTP - UtcDevice;
                }
            }

            /// <summary>
            /// True for Medium, for LargeUnstable and for any value outside the four grades.
            /// </summary>
            public bool hasTimeIssues
            {
                get
                {
                    var issuestatus = this.GradeOfClockIssue;
                    switch (issuestatus)
                    {
                        case TimeissueGradeEnum.Perfect:
                        case TimeissueGradeEnum.LowOk:
                            return false;

                        case TimeissueGradeEnum.Medium:
                        case TimeissueGradeEnum.LargeUnstable:
                        default:
                            return true;
                    }
                }
            }

            /// <summary>
            /// Grades the absolute deviation, rounded to whole seconds, against the two thresholds.
            /// With the defaults: 0 → Perfect, 1–119 → LowOk, 120–300 → Medium, 301 and up →
            /// LargeUnstable.
            /// </summary>
            public TimeissueGradeEnum GradeOfClockIssue
            {
                get
                {
                    var deviate = Convert.ToInt64(this.LocalDeviation_inSeconds);
                    if (deviate < 1)
                    {
                        return TimeissueGradeEnum.Perfect;
                    }
                    else if (deviate < thresholdInSeconds_OK)
                    {
                        return TimeissueGradeEnum.LowOk;
                    }
                    else if (deviate > this.thresholdInSeconds_Unstable)
                    {
                        // Because this comparison is strict, the threshold value itself, 300 by
                        // default, stays in Medium.
                        return TimeissueGradeEnum.LargeUnstable;
                    }
                    else
                    {
                        return TimeissueGradeEnum.Medium;
                    }
                }
            }

            public ulong LocalDeviation_inSeconds
            {
                get
                {
                   // Convert.ToInt64 rounds TotalSeconds to the nearest whole number, with halves
                   // going to even, before the sign is dropped. So −2.5 s gives 2 and 0.4 s gives
                   // 0.
                   var returner =  Convert.ToUInt64(Math.Abs(Convert.ToInt64(this.LocalDeviation.TotalSeconds)));
                    return returner;
                }
            }

            public string LocalDeviation_inSeconds_asText
            {
                get
                {
                    // 0 means the rounded deviation is under one second, not that it is exactly
                    // zero.
                    switch (LocalDeviation_inSeconds)
                    {
                        case 0:
                            return $"less than one second";

                        case 1:
                            return $"1 second";

                        default:
                            return $"{LocalDeviation_inSeconds} seconds";

                    }
                }
            }

            public ulong LocalDeviation_inMinutes
            {
                get
                {
                    // Minutes are rounded the same way: 90 s is 1.5 min and gives 2, and 150 s is
                    // 2.5 min and also gives 2.
                    var returner = Convert.ToUInt64(Math.Abs(Convert.ToInt64(this.LocalDeviation.TotalMinutes)));
                    return returner;
                }
            }

            public string LocalDeviation_inMinutes_asText
            {
                get
                {
                    switch (LocalDeviation_inMinutes)
                    {
                        case 0:
                            return $"less than one minute";

                        case 1:
                            return $"1 minute";

                        default:
                            return $"{LocalDeviation_inMinutes} minutes";

                    }
                }
            }
            public ulong LocalDeviation_inHours
            {
                get
                {
                    // Rounded to whole hours, so 5,400 s (1.5 h) reads as 2 hours.
                    var returner = Convert.ToUInt64(Math.Abs(Convert.ToInt64(this.LocalDeviation.TotalHours)));
                    return returner;
                }
            }

            public string LocalDeviation_inHours_asText
            {
                get
                {
                    switch (LocalDeviation_inHours)
                    {
                        case 0:
                            return $"less than one hour";

                        case 1:
                            return $"1 hour";

                        default:
                            return $"{LocalDeviation_inHours} hours";

                    }
                }
            }

            /// <summary>
            /// Multi-line text included in the warning and error logs. The time zone name is read
            /// when this property is called, not when the times were measured.
            /// </summary>
            public string Debuginfo
            {
                get
                {
                    var returner = "Has time-issues      : " + (this.hasTimeIssues ? "YES" : "no") + Environment.NewLine +
                        "Timedeviation        : " + this.LocalDeviation.ToString() + Environment.NewLine +
                        "Actual UTC-time (NTP): " + this.UtcNTP.ToString(datetime24) + Environment.NewLine +
                        "Device UTC-time      : " + this.UtcDevice.ToString(datetime24) + Environment.NewLine +
                        "Device timezone      : " + TimeZoneInfo.Local.DisplayName + Environment.NewLine +
                        "Device localtime     : " + this.LocalDevice.ToString(datetime24) + Environment.NewLine;

                    return returner;
                }
            }

            /// <summary>
            /// Picks the largest unit needed to keep the number below 120. For example, 150 s
            /// becomes 2.5 min, shown as "2 minutes", and 7,500 s is 125 minutes, so it falls to
            /// hours and reads "2 hours".
            /// </summary>
            private string LocalDeviation_asTextAuto
            {
                get
                {
                    if (this.LocalDeviation_inSeconds < 120)
                    {
                        return this.LocalDeviation_inSeconds_asText;
                    }
                    else if (this.LocalDeviation_inMinutes < 120)
                    {
                        return this.LocalDeviation_inMinutes_asText;
                    }
                    else
                    {
                        return this.LocalDeviation_inHours_asText;
                    }
                }
            }

            #endregion

            #region Methods

            /// <summary>
            /// Logs one message whose level follows the grade: Information for Perfect and LowOk,
            /// Warning for Medium, and Error for LargeUnstable or any other value. It returns the
            /// same text, and only the Medium and LargeUnstable messages include Debuginfo.
            /// </summary>
            public string ValidateAndLog()
            {
                var text="";
                var gradeponit = this.GradeOfClockIssue;
                switch (gradeponit)
                {
                    case TimeissueGradeEnum.Perfect:
                        text = "Clock checked against internet (NIST/NTP-servers). OK, local clock has no deviation.";
                        this._logger.JalviviaInformation(text);
                        break;

                    case TimeissueGradeEnum.LowOk:
                        text = "Clock checked against internet (NIST/NTP-servers). OK, clock has a small deviation of " + this.LocalDeviation_asTextAuto + ".";
                        this._logger.JalviviaInformation(text);
                        break;

                    case TimeissueGradeEnum.Medium:
                        text = $"Clock checked against internet (NIST/NTP-servers). Clock has a deviation of {this.LocalDeviation_asTextAuto}, and this can cause unstability.{Environment.NewLine}" +
                            $"Can be due to issues with chrony, or wrong setup on the host OS for Virtual Machine, or in device/appliance itself.{Environment.NewLine}" +
                            $"{Environment.NewLine}DETAILS:{Environment.NewLine}{this.Debuginfo}";
                        this._logger.JalviviaWarning(text);
                        break;


                    case TimeissueGradeEnum.LargeUnstable:
                    default:
                        text = $"Clock checked against internet (NIST/NTP-servers). CRITICAL WARNING!{Environment.NewLine}UNSTABLE SYSTEM due to a large clock deviation!{Environment.NewLine}" +
                            $"Clock deviate with {this.LocalDeviation_asTextAuto}.{Environment.NewLine}" +
                            $"Can be due to issues with chrony, or wrong setup on the host OS for Virtual Machine, or in device/appliance itself.{Environment.NewLine}" +
                            $"{Environment.NewLine}DETAILS:{Environment.NewLine}{this.Debuginfo}";
                        this._logger.JalviviaError(text);
                        break;
                }

                return text;
            }

            #endregion


            #region Enums

            /// <summary>
            /// GradeOfClockIssue maps the seconds deviation onto these values in ascending order.
            /// </summary>
            public enum TimeissueGradeEnum
            {
                Perfect,
                LowOk,
                Medium,
                LargeUnstable
            }


            #endregion
        }
    }
}
