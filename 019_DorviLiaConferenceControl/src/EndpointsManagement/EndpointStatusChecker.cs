/*
 * Reads the live status of video endpoints from the synergyjoin.endpointstatusvalues table through
 * Dapper, on connections taken from the injected factory. The three Confirm methods first look the
 * endpoint up in the endpoint list held in config. Endpoints of type 3 are handed to the Poly
 * checker; for the others, ConfirmEndpointStatus passes CheckEndpointStatus, a caller-built
 * predicate and the value 20 to Helpers.RepeatMethodWithinGivenTimeout, and the caller then
 * re-tests the row it gets back. The Get methods fold name/value status rows into
 * EndpointStatusData objects, and GetEndpointsInCall matches call URIs while ignoring their scheme
 * prefix. Failures inside the try blocks are logged and become false, null or an empty list.
 */
using Dapper;
using Microsoft.Extensions.Configuration;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Keys;
using DorviLia.Appliance.Core.Library.Models.Core;
using DorviLia.ConferenceControl.CoreBridge.CoreDBbridge.Models;
using DorviLia.ConferenceControl.Models.Config;
using DorviLia.Core.Integrations;
using DorviLia.Core.Library.Log.ModernLog;
using System.Data;
using System.Globalization;

namespace DorviLia.ConferenceControl.EndpointsManagement
{
    using Config = DorviLia.ConferenceControl.Models.Config.Config;
    public class EndpointStatusChecker
    {
        private readonly ILogger<EndpointStatusChecker> _logger;
        private readonly IDbConnectionFactory _dbConnectionFactory;
        private readonly PolyEndpointStatusChecker _polyEndpointStatusChecker;
        /// <summary>
        /// Read for the "endpoints" list in CoreDBvideoEndpoints, which IsPolyEndpoint and
        /// GetEndpointStatus use to find an endpoint's type and people-count flag.
        /// </summary>
        private Config _config;

        /// <summary>
        /// Row shape for the multi-endpoint query. Dapper fills these public fields by matching the
        /// selected column names videosystemid, statusname and statusvalue, ignoring case.
        /// </summary>
        public class EndpointStatusDataRepsonse
        {
            public string VideosystemId;
            public string StatusName;
            public string StatusValue;
        }

        public EndpointStatusChecker(Config config, IDbConnectionFactory dbConnectionFactory, PolyEndpointStatusChecker polyEndpointStatusChecker, ILogger<EndpointStatusChecker> logger)
        {
            _config = config;
            _dbConnectionFactory = dbConnectionFactory;
            _polyEndpointStatusChecker = polyEndpointStatusChecker;
            _logger = logger;
        }

        /// <summary>
        /// Reads its inputs by position: [0] an open connection, [1] the SQL and [2] the endpoint
        /// id. This layout must match the list built in ConfirmEndpointStatus. It returns the first
        /// matching row, or null when there is none.
        /// </summary>
        private async Task<EndpointStatusRow?> CheckEndpointStatus(List<object> parameters)
        {
            IDbConnection connection = (IDbConnection)parameters[0];
            string query = parameters[1].ToString();

            EndpointStatusRow? result = await connection.QueryFirstOrDefaultAsync<EndpointStatusRow>(query,
                new { endpointId = parameters[2].ToString() });

            return result;
        }

        /// <summary>
        /// The connection is created once and stays open for every repeated query. It is disposed
        /// only after the helper returns. Each predicate built by the callers casts element 0 of
        /// its list to the row, so that is the position the helper must use.
        /// </summary>
        private async Task<EndpointStatusRow?> ConfirmEndpointStatus(string query, string endpointId, Func<List<Object>, bool> parameters)
        {
            using IDbConnection connection = _dbConnectionFactory.GetDbConnection();

            List<object> conditionParameters = new List<object>
            {
                connection,
                query,
                endpointId,
            };

            // Whatever the helper returns is passed straight back, and each caller applies its own
            // final test to it.
            EndpointStatusRow? response = await Helpers.Helpers.RepeatMethodWithinGivenTimeout(CheckEndpointStatus, parameters, 20, conditionParameters);

            return response;
        }

        /// <summary>
        /// Expects exactly one config entry with this UniqueId. Callers invoke it before their try
        /// blocks, so any exception raised here reaches the caller instead of being logged.
        /// </summary>
        private bool IsPolyEndpoint(string endpointId)
        {
            List<CoreEndpointResponse> endpoints = _config.CoreDBvideoEndpoints["endpoints"];
            CoreEndpointResponse endpoint = endpoints.SingleOrDefault(x => x.UniqueId == endpointId);
            // Type 3 is the only value that sends a request to the Poly checker. Every other type
            // uses the database polling path.
            bool polyEndpoint = endpoint.EndpointType == 3;
            return polyEndpoint;
        }

        public async Task<bool> ConfirmMuteStatus(string endpointId, string expectedStatus, DateTime requestSentAt)
        {
            if (IsPolyEndpoint(endpointId))
            {
                bool polyResponse = await _polyEndpointStatusChecker.ConfirmMuteStatus(endpointId, expectedStatus);
                return polyResponse;
            }

            // A row passes only if it exists, its value equals expectedStatus exactly, and it was
            // not updated before the request was sent. For example, with an expected status of
            // "On", a row holding "On" that was stamped before requestSentAt is rejected.
            Func<List<Object>, bool> parameters = (List<object> parameters) => {
                    EndpointStatusRow? response = (EndpointStatusRow?)parameters[0];

                    if (response == null || response.StatusValue != expectedStatus || response.DateUpdated < requestSentAt)
                    {
                        return false;
                    } 

                    return true;
                };

            try
            {
                // Restricts the query to the single MicrophonesMute status of one endpoint.
                // @endpointId is bound from the anonymous object in CheckEndpointStatus.
                string query = "SELECT * FROM synergyjoin.endpointstatusvalues WHERE statusname = 'MicrophonesMute' AND videosystemid = @endpointId;";

                EndpointStatusRow? response = await ConfirmEndpointStatus(query, endpointId, parameters);

                if(response != null && response.StatusValue == expectedStatus && response.DateUpdated > requestSentAt)
                {
                    return true;
                }

                return false;
            } catch(Exception e)
            {
                // Any database or polling exception raised inside the try block ends up here as
                // false, so the caller cannot tell a failure apart from a status that did not
                // match.
                _logger.JalviviaError("Could not confirm microphones mute status for endpoint with ID: " + endpointId + ", " + e.Message);
                return false;
            }


        }

        public async Task<bool> ConfirmEndpointInCall(string endpointId, string expectedStatus, DateTime requestSentAt)
        {
            if (IsPolyEndpoint(endpointId))
            {
                bool result = await _polyEndpointStatusChecker.ConfirmEndpointInCall(endpointId, expectedStatus);
                return result;
            }

            // Uses Contains instead of equality, so expectedStatus only has to appear somewhere in
            // the stored URI. For example, "meet-42" is accepted inside "sip:meet-42".
            Func<List<Object>, bool> parameters = (List<object> parameters) =>
            {
                EndpointStatusRow? response = (EndpointStatusRow?)parameters[0];

                if (response == null || !response.StatusValue.Contains(expectedStatus) || response.DateUpdated < requestSentAt)
                {
                    return false;
                }

                return true;
            };

            try
            {

                // Reads the CurrentCallUri status. Its value is compared against expectedStatus,
                // which the message at the catch treats as a call URI.
                string query = "SELECT * FROM synergyjoin.endpointstatusvalues WHERE statusname = 'CurrentCallUri' and videosystemid = @endpointId;";

                EndpointStatusRow? response = await ConfirmEndpointStatus(query, endpointId, parameters);

                if (response != null && response.StatusValue.Contains(expectedStatus) && response.DateUpdated > requestSentAt)
                {
                    return true;
                }

                return false;

            }
            catch (Exception e)
            {
                _logger.JalviviaError($"Could not confirm that the endpoint with ID: {endpointId} connected to the call with uri {expectedStatus}, {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// Success here means the endpoint has no CurrentCallId row at all. callId is used only on
        /// the Poly path and in the log message.
        /// </summary>
        public async Task<bool> ConfirmEndpointCallDisconnect(string endpointId, string callId)
        {
            if (IsPolyEndpoint(endpointId))
            {
                bool result = await _polyEndpointStatusChecker.ConfirmEndpointCallDisconnect(endpointId, callId);
                return result;
            }

            // This predicate is the reverse of the others: it is satisfied when the row is absent
            // and rejects any row that still exists.
            Func<List<Object>, bool> parameters = (List<object> parameters) =>
            {
                EndpointStatusRow? response = (EndpointStatusRow?)parameters[0];

                if (response != null)
                {
                    return false;
                }

                return true;
            };

            try
            {
                string query = "SELECT * FROM synergyjoin.endpointstatusvalues WHERE statusname = 'CurrentCallId' and videosystemId = @endpointId;";

                EndpointStatusRow? response = await ConfirmEndpointStatus(query, endpointId, parameters);

                if (response == null)
                {
                    return true;
                }

                return false;
            }
            catch (Exception e)
            {
                _logger.JalviviaError($"Could not confirm that the endpoint with ID: {endpointId} disconnected from the call with call Id {callId}, {e.Message}");
                return false;
            }

        }

        /// <summary>
        /// Loads every status row for one endpoint as a dynamic row and copies the known names into
        /// a new EndpointStatusData. Names that are missing leave their fields as the new object
        /// holds them. Any exception, including a failed parse, makes the method return null.
        /// </summary>
        public async Task<EndpointStatusData?> GetEndpointStatus(string endpointId) 
        {
            string query = "SELECT statusname, statusvalue FROM synergyjoin.endpointstatusvalues WHERE videosystemid = @endpointId;";

            try
            {
                using IDbConnection connection = _dbConnectionFactory.GetDbConnection();

                IEnumerable<dynamic> response = await connection.QueryAsync(query, new { endpointId = endpointId });
                EndpointStatusData result = new EndpointStatusData();

                foreach (var row in response)
                {
                    if ((string)(row.statusname) == EndpointStatusKeys.CurrentCallUri)
                    {
                        result.CurrentCallUri = (string)row.statusvalue;
                    }

                    if ((string)row.statusname == EndpointStatusKeys.CurrentCallId)
                    {
                        // Convert.ToInt32 on a non-numeric string throws FormatException. That
                        // exception is caught below, so the whole result becomes null.
                        result.CurrentCallId = Convert.ToInt32(row.statusvalue);
                    }

                    if ((string)row.statusname == EndpointStatusKeys.CurrentCallDirection)
                    {
                        // Any value other than exactly "Outgoing" is recorded as not outgoing.
                        if ((string)row.statusvalue == "Outgoing")
                        {
                            result.CallDirectionOutgoing = true;
                        }
                        else
                        {
                            result.CallDirectionOutgoing = false;
                        }
                    }

                    if ((string)row.statusname == EndpointStatusKeys.MicrophonesMute)
                    {
                        // Only the exact value "On" counts as muted. Every other value, empty
                        // included, is stored as false.
                        if ((string)row.statusvalue == "On")
                        {
                            result.MicrophonesMute = true;
                        }
                        else
                        {
                            result.MicrophonesMute = false;
                        }
                    }

                    if ((string)row.statusname == EndpointStatusKeys.CurrentCallConnectedAt)
                    {
                        // A text value with no zone is taken as UTC, and the parsed result is also
                        // adjusted to UTC.
                        result.CallConnectedAt = DateTime.Parse((string)row.statusvalue, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                    }
                }

                result.EndpointId = endpointId;

                // The people-count flag comes from config, not from the database. If config has no
                // entry for the id, the dereference below throws and the method returns null.
                List<CoreEndpointResponse> endpoints = _config.CoreDBvideoEndpoints["endpoints"];

                CoreEndpointResponse endpoint = endpoints.SingleOrDefault(x => x.UniqueId == endpointId);

                result.PeopleCounterPresent = endpoint.PeopleCountTracking;

                return result;
            } catch (Exception e)
            {
                _logger.JalviviaError("Could not get status for endpoint with ID " + endpointId + ", " + e.Message);
                return null;
            }
        }

        public async Task<Dictionary<string,EndpointStatusData>?> GetMultipleEndpointsStatus(List<string> endpointsIds)
        {
            string query = "SELECT videosystemid, statusname, statusvalue FROM synergyjoin.endpointstatusvalues WHERE videosystemid = ANY(@endpointsIdsArray);";

            try
            {
                using IDbConnection connection = _dbConnectionFactory.GetDbConnection();

                IEnumerable<EndpointStatusDataRepsonse> queryresult = await connection.QueryAsync<EndpointStatusDataRepsonse>(query, new { endpointsIdsArray = endpointsIds.ToArray() });

                List<EndpointStatusDataRepsonse> response = queryresult.ToList();

                Dictionary<string, EndpointStatusData> result = new Dictionary<string, EndpointStatusData>();

                for (int i = 0; i < response.Count; i++)
                {
                    // TryAdd succeeds only the first time an id appears, so each endpoint is built
                    // once from all of its rows. The Where scans the whole list again each time
                    // this happens.
                    if (result.TryAdd(response[i].VideosystemId, new EndpointStatusData()))
                    {
                        List<EndpointStatusDataRepsonse> endpointResponseStatuses = response.Where(ep => { return ep.VideosystemId.Equals(response[i].VideosystemId); }).ToList();

                        EndpointStatusDataRepsonse? microphonesMute = endpointResponseStatuses.FirstOrDefault(d => d.StatusName.Equals("MicrophonesMute"));
                        result[response[i].VideosystemId].MicrophonesMute = null;
                        // Defaults to muted: the value is false only when a MicrophonesMute row
                        // exists with exactly "Off". A missing row or an empty value gives true,
                        // which differs from GetEndpointStatus, where only "On" gives true.
                        result[response[i].VideosystemId].MicrophonesMute = microphonesMute != null && !String.IsNullOrEmpty(microphonesMute.StatusValue) && microphonesMute.StatusValue.Equals("Off") ? false : true;

                        EndpointStatusDataRepsonse? callDirectionOutgoing = endpointResponseStatuses.FirstOrDefault(d => d.StatusName.Equals("CurrentCallDirection"));
                        // Stays null when there is no direction row or its value is empty.
                        // Otherwise it is true only for "Outgoing".
                        result[response[i].VideosystemId].CallDirectionOutgoing = null;

                        if (callDirectionOutgoing != null && !String.IsNullOrEmpty(callDirectionOutgoing.StatusValue))
                        {
                            result[response[i].VideosystemId].CallDirectionOutgoing = callDirectionOutgoing.StatusValue.Equals("Outgoing") ? true : false;
                        }

                        EndpointStatusDataRepsonse? currentCallUri = endpointResponseStatuses.FirstOrDefault(d => d.StatusName.Equals("CurrentCallUri"));
                        // Unlike the other fields, CurrentCallUri is not reset first. Without a
                        // non-empty row it keeps whatever the new object holds.
                        if (currentCallUri != null && !String.IsNullOrEmpty(currentCallUri.StatusValue))
                        {
                            result[response[i].VideosystemId].CurrentCallUri = currentCallUri.StatusValue;
                        }

                        EndpointStatusDataRepsonse? currentCallId = endpointResponseStatuses.FirstOrDefault(d => d.StatusName.Equals("CurrentCallId"));
                        result[response[i].VideosystemId].CurrentCallId = null;
                        if (currentCallId != null && !String.IsNullOrEmpty(currentCallId.StatusValue))
                        {
                            // int.Parse throws on a non-numeric value. The exception is caught for
                            // the whole method, so one bad row makes it return null for every
                            // endpoint.
                            result[response[i].VideosystemId].CurrentCallId = int.Parse(currentCallId.StatusValue);
                        }

                        EndpointStatusDataRepsonse? callConnectedAt = endpointResponseStatuses.FirstOrDefault(d => d.StatusName.Equals("CurrentCallConnectedAt"));
                        result[response[i].VideosystemId].CallConnectedAt = null;
                        if (callConnectedAt != null && callConnectedAt.StatusValue != null)
                        {
                            // The format requires exactly six fractional digits, and the T and Z
                            // are matched as literals. A value with another precision throws, and
                            // like a bad call id this nulls the whole result.
                            result[response[i].VideosystemId].CallConnectedAt = DateTime.ParseExact(callConnectedAt.StatusValue,
                                                   "yyyy-MM-ddTHH:mm:ss.ffffffZ",
                                                   CultureInfo.InvariantCulture,
                                                   DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                        }
                    }
                }

                // An empty result returns null, which is the same value returned on an error.
                if (result.Count > 0)
                {
                    return result;
                }

                return null;
            }
            catch (Exception e)
            {
                _logger.JalviviaError($"Could not check Endpoints status, {e}");
                return null;
            }
        }

        public async Task<List<string>> GetEndpointsInCall(string uri)
        {
            // The LIKE pattern is '%' followed by the trimmed URI, so it matches any status value
            // that ends with it, under any status name. The loop below then keeps only values
            // whose trimmed form is exactly equal. For example, "sip:meet-42" becomes "meet-42".
            // "h323:meet-42" is kept, while "xmeet-42" passes the LIKE but is dropped here.
            string trimmedUri = TrimUriProtocol(uri);
            string query = "SELECT videosystemid, statusvalue FROM synergyjoin.endpointstatusvalues WHERE statusvalue LIKE @Uri;";

            try
            {
                using IDbConnection connection = _dbConnectionFactory.GetDbConnection();

                IEnumerable<dynamic> response = await connection.QueryAsync(query, new { Uri = "%" + trimmedUri });
                List<string> result = new List<string>();

                foreach (var row in response)
                {                 
                    string statusValue = row.statusvalue;
                    if (TrimUriProtocol(statusValue) == trimmedUri)
                    {
                        // An endpoint is added once for each of its rows that match, so the same
                        // id can appear more than once.
                        result.Add(row.videosystemid);
                    }
                }

                return result;
            }
            catch (Exception e)
            {
                 // Failures are logged at information level and return an empty list, which is the
                 // same as finding no endpoints.
                 _logger.JalviviaInformation("Did not find any endpoints connected to call with uri " + uri + ", " + e.Message);
                return new List<string>();
            }
        }

        /// <summary>
        /// Removes everything up to and including the first colon. For example, "sip:a:b" becomes
        /// "a:b", and a string with no colon is returned unchanged.
        /// </summary>
        private string TrimUriProtocol(string uri)
        {
            if (uri.Contains(":"))
            {
                int protocolColonIndex = uri.IndexOf(":");
                return uri.Substring(protocolColonIndex + 1);
            }
            else
            {
                return uri;
            }
        }

    }
}
