/*
 * Base shape for web service responses: a header carrying the server's version, the version the
 * caller asked for, a status code and optional details. Headers made by the constructors carry no
 * status code. IsSuccess reads the header's status and treats the two success codes as success.
 * Anything else, including a null status or a missing header, counts as failure.
 */
namespace DorviLia.Appliance.Core.Library.Webservices
{
    public class DorviliaOutputBaseClass_v2
    {
        /// <summary>
        /// Header is created even here, so it is not null unless later set to null, and IsSuccess
        /// stays false until a status code is assigned.
        /// </summary>
        public DorviliaOutputBaseClass_v2()
        {
            Header = new OutputHeaderClass();
        }

        public DorviliaOutputBaseClass_v2(string versionnumber, string statuscode, string requestedVersion, string statusdetails = null)
        {
            Header = new OutputHeaderClass(versionnumber, requestedVersion);
        }
        public DorviliaOutputBaseClass_v2(string versionnumber, string requestedVersion)
        {
            Header = new OutputHeaderClass(versionnumber, requestedVersion);
        }

        /// <summary>
        /// Checks if the response header is a success.
        /// </summary>
        public bool IsSuccess
        {
            get
            {
                if (Header == null) { return false; }
                // String switch cases compare ordinally and case-sensitively, so "success" in
                // lower case counts as failure.
                switch (Header.StatusCode)
                {
                    case OutputHeaderClass.STATUS_SUCCESS:
                    case OutputHeaderClass.STATUS_SUCCESS_NOTHING_DELETE:
                        return true;
                }
                return false;
            }
        }

        public OutputHeaderClass Header { get; set; } 

        /// <summary>Creates a header with the given versions and a 'SUCCESS' status code.</summary>
        public OutputHeaderClass HeaderSuccess(string versionnumber, string requestedVersion)
        {
            var header = new OutputHeaderClass(versionnumber, requestedVersion)
            {
                StatusCode = OutputHeaderClass.STATUS_SUCCESS
            };

            return header;
        }

        /// <summary>
        /// Nested class, so code outside refers to it as
        /// DorviliaOutputBaseClass_v2.OutputHeaderClass.
        /// </summary>
        public class OutputHeaderClass
        {
            /// <summary>
            /// IsSuccess accepts only this value and STATUS_SUCCESS_NOTHING_DELETE. The other
            /// constants all read as failures.
            /// </summary>
            public const string STATUS_SUCCESS = "SUCCESS";
            public const string STATUS_SUCCESS_NOTHING_DELETE = "SUCCESS_NOTHING_TO_DELETE";
            public const string STATUS_UNKNOWN_ACTION = "UNKNOWN_ACTION_IN_CONTROLLER";
            public const string STATUS_UNKNOWN_CONTROLLER = "UNKNOWN_CONTROLLER";
            public const string STATUS_UNHANDLED_ERROR = "UNHANDLED_ERROR";

            public OutputHeaderClass()
            {
            }

            public OutputHeaderClass(string versionnumber, string requestedVersion)
            {
                VersionNumber = versionnumber;
                RequestedVersion = requestedVersion;
            }

            public string RequestedVersion { get; set; } 
            public string VersionNumber { get; set; }
            public string StatusCode { get; set; }
            public string StatusDetails { get; set; }
            public string FailedAt { get; set; } = null;
        }
    }
}
