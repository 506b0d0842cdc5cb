/*
 * Builds the response envelope that web service outputs carry: a Header with the served and
 * requested version numbers, a status code taken from the string constants, details and a failure
 * point. Callers create it with a version and the client's requested version, then fill StatusCode
 * and StatusDetails on the Header.
 */
namespace DorviLia.Appliance.Core.Library.Webservices;

public class DorviliaOutputBaseClass
{
    public DorviliaOutputBaseClass(int versionnumber, int requestedVersion = 0)
    {
        Header = new OutputHeaderClass(versionnumber, requestedVersion)
        {
            VersionNumber = versionnumber,
            RequestedVersion = requestedVersion
        };
    }
    public DorviliaOutputBaseClass(int versionnumber, string requestedVersion)
    {
        // A parsed value is truncated by the cast (2.7 becomes 2) and then used for both numbers;
        // a string that does not parse, including null, gives RequestedVersion -1.
        if (float.TryParse(requestedVersion, out float v))
        {
            int v2 = (int)v;
            Header = new OutputHeaderClass(v2, v2);
        }
        else
        {
            Header = new OutputHeaderClass(versionnumber, -1);
        }
    }

    public OutputHeaderClass Header { get; set; }

    public OutputHeaderClass HeaderSuccess(int versionnumber, int requestedVersion = 0)
    {
        return new OutputHeaderClass(versionnumber, requestedVersion)
        {
            StatusCode = OutputHeaderClass.STATUS_SUCCESS
        };
    }

    public class OutputHeaderClass
    {
        public const string STATUS_SUCCESS = "SUCCESS";
        public const string STATUS_SUCCESS_NOTHING_DELETE = "SUCCESS_NOTHING_TO_DELETE";
        public const string STATUS_UNKNOWN_ACTION = "UNKNOWN_ACTION_IN_CONTROLLER";
        public const string STATUS_UNKNOWN_CONTROLLER = "UNKNOWN_CONTROLLER";
        public const string STATUS_UNHANDLED_ERROR = "UNHANDLED_ERROR";
        public OutputHeaderClass(int versionnumber, int requestedVersion)
        {
            VersionNumber = versionnumber;
            RequestedVersion = requestedVersion;
        }

        public int RequestedVersion { get; set; }
        public int VersionNumber { get; set; }
        public string StatusCode { get; set; }
        public string StatusDetails { get; set; }

        public string FailedAt { get; set; }
    }
}
