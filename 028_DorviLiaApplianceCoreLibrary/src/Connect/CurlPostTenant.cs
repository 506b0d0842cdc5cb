/*
 * Posts a tenant-creation request with curl through a shell and does all the work inside its
 * constructor. The base class receives one argument string built from TenantArguments: the URL, a
 * POST with a JSON content-type header, the body from GetEscapedJsonString and a connect timeout.
 * The URL and the body each pass through EscapeForDoubleQuotedShell before being wrapped in double
 * quotes. After the run, the caller reads curl's output or an error text from Response on the
 * constructed object.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Core.Library;
using DorviLia.Core.Library.ExternalProcess;
using DorviLia.Core.Library.Log.ModernLog;
using System;

namespace DorviLia.Appliance.Core.Library.Connect
{
    public class CurlPostTenant : AbstractExecExternalProcess
    {
        public CurlPostTenant(ILogger<CurlPostTenant> logger, TenantArguments args) : base(logger, DorviLiaOsTypes.Linux, [$"\"{EscapeForDoubleQuotedShell(args.FullTenantUrl)}\" --location --request POST --header \"Content-Type: application/json\" --data-raw \"{EscapeForDoubleQuotedShell(args.GetEscapedJsonString)}\" --connect-timeout {args.Timeout}"], ".", false)
        {
            // An empty ContractId or CustomerName throws here, before curl is started.
            if (string.IsNullOrEmpty(args.FullTenantUrl) || string.IsNullOrEmpty(args.ContractId) || string.IsNullOrEmpty(args.CustomerName))
                throw new Exception("One of the required parameters: FullTenantUrl, ContractId  or CustomerName are not set");

            UseShell = true;
            AddOsProgramPath(DorviLiaOsTypes.Linux, "/usr/bin", "curl");

            try
            {
                RunSyncronized();
                var resultWithoutExitcode = GetExitCode();
                Response = GetAnyOutput();
                // A non-zero exit code with blank output sets Response to, e.g., "Curl Error. Exit
                // code: 7". Non-blank output is kept even when curl fails.
                if (resultWithoutExitcode is not 0 && string.IsNullOrWhiteSpace(Response))
                {
                    Response = $"Curl Error. Exit code: {resultWithoutExitcode}";
                }
                if (resultWithoutExitcode is not 0)
                {
                    Console.WriteLine($"CurlPostTenant. CURL error. exit code: {resultWithoutExitcode}");
                }
            }
            catch (Exception exception)
            {
                // The exception is logged and rethrown, so construction fails and no object
                // reaches the caller.
                Logger.JalviviaError(exception, "CurlPostTenant failed. ");
                throw;
            }

        }

        /// <summary>
        /// Backslashes are doubled first, so the backslashes added later before quotes, dollar
        /// signs and backticks are not doubled again. For example, $HOME becomes \$HOME, which the
        /// shell does not expand. Null or empty input is returned unchanged.
        /// </summary>
        private static string EscapeForDoubleQuotedShell(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            return value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("$", "\\$").Replace("`", "\\`");
        }

        public string Response { get; set; }
        public override void PostRun()
        {

        }

        public override void PreRun()
        {

        }

        public class TenantArguments
        {
            private readonly string _apiPath = "/api/tenant/create";
            private readonly string _apiPort = "6007";
            private readonly string _apiProtocol = "http://";
            private string _connectHost = "<IP OR FQDN>";
            /// <summary>
            /// Passed to curl as --connect-timeout, in seconds.
            /// </summary>
            public int Timeout { get; set; } = 10;
            public string ContractId { get; set; }
            public string CustomerName { get; set; }
            public string Active { get; set; }
            /// <summary>
            /// Rebuilt on every read from the fixed protocol, port 6007 and API path, so only
            /// ConnectHost changes it.
            /// </summary>
            public string FullTenantUrl { get => $"{_apiProtocol}{ConnectHost}:{_apiPort}{_apiPath}"; }
            public string ConnectHost
            {
                get { return _connectHost; }
                set
                {
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        value = "localhost";
                    }

                    _connectHost = value.Replace("https", "").Replace("http", "").Replace("://", "");
                }
            }

            public string FullPathToOutputFile { get; set; }
            /// <summary>
            /// Active is inserted without quotes, so it must already be a literal such as true. For
            /// example, C1, N1 and true give {'ContractId': 'C1','CustomerName': 'N1','Active':
            /// true}.
            /// </summary>
            public string GetEscapedJsonString
                => $"{{'ContractId': '{ContractId}','CustomerName': '{CustomerName}','Active': {Active}}}";
        }
    }
}
