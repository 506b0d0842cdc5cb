/*
 * Registers a tenant with a Connect management host and returns the resulting tenant key and
 * secret, taking input either from command-line arguments or from console prompts. RunInner drives
 * the flow: it shows help or parses arguments, clears earlier response files, picks automated or
 * interactive mode, fills the shared _args object and passes it to CurlPostTenant. The reply is
 * parsed as JSON and written to the console and to a tenantresponse_ file, or an error text is
 * written instead. Interactive mode is chosen only when contract id and customer name are still
 * blank after parsing, and it pauses for console input at several points.
 */
using DorviLia.Appliance.Core.Library.Connect;
using DorviLia.Core.Library;
using Microsoft.Extensions.Logging;
using DorviLia.Core.Library.Log.ModernLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DorviLia.Appliance.Core.Library.ApplianceSetup.Configfiles;
using Newtonsoft.Json;

namespace DorviLia.Appliance.Core.Library.ApplianceSetup
{
    public class ConnectTenantManager : AbstractManager
    {
        /// <summary>
        /// Prefix shared by the result file name and by the pattern DeleteExistingResponseFiles
        /// matches, so both change together.
        /// </summary>
        private const string _responseFile = "tenantresponse_";
        private readonly ILoggerFactory _loggerFactory;
        private readonly ILogger<ConnectTenantManager> _logger;

        /// <summary>
        /// Set once per run from IsAutomated; it decides whether messages go to the console and
        /// whether the run waits for Enter.
        /// </summary>
        public bool Automated;
        /// <summary>
        /// Static, so a directory set through --output-directory stays in effect for later
        /// instances in the same process.
        /// </summary>
        private static string _responseFileDirectory = Path.Combine("/", "tmp");

        /// <summary>
        /// Collects every request value (contract id, customer name, host, timeout, output path)
        /// and is handed whole to CurlPostTenant.
        /// </summary>
        public CurlPostTenant.TenantArguments _args = new CurlPostTenant.TenantArguments();


        public ConnectTenantManager(DorviLiaOsTypes ostype, ILoggerFactory loggerFactory) : base("ConnectTenantManager", false, ostype, false, false, true)
        {
            this._loggerFactory = loggerFactory;
            this._logger = loggerFactory.CreateLogger<ConnectTenantManager>();
        }
        public override void RunInner(Dictionary<string, string> arguments)
        {
            try
            {
                // With exactly one argument, or with --help, the help text is printed and the run
                // ends here.
                if (DisplayHelp(arguments))
                {
                    return;
                }

                // An empty dictionary reaches the else branch, prints the hint and the help text,
                // and then the run continues.
                if (arguments.Count > 1)
                {
                    ParseArguments(arguments);
                }
                else
                {
                    Console.WriteLine("I need some arguments argument");
                    DisplayHelp(arguments);
                }
                // Runs after ParseArguments so it sees any --output-directory override; a
                // directory that does not exist makes enumeration throw, which the catch below
                // logs and rethrows.
                DeleteExistingResponseFiles();

                // True only when ParseArguments filled both contract id and customer name, which
                // it does only with automated=yes.
                Automated = IsAutomated();

                if (!Automated)
                {
                    WriteInstructions();
                    Console.ReadLine();

                    GetInputFromConsole();
                }

                // Yields the lowercase string "true".
                _args.Active = true.ToString().ToLower();

                // Example: customer name "North Team" with the default directory gives
                // /tmp/tenantresponse_NorthTeam.txt.
                _args.FullPathToOutputFile = Path.Combine(_responseFileDirectory, GetTenantFileName());

                if (!Automated)
                {
                    Console.WriteLine($"Starting Create tenant registration process.");
                }

                // The reply is read from Response right after construction; no separate send call
                // is made here.
                CurlPostTenant cpt = new CurlPostTenant(_loggerFactory.CreateLogger<CurlPostTenant>(), _args);

                if (!string.IsNullOrEmpty(cpt.Response))
                {
                    HandleNonEmptyResponse(cpt);
                }
                else
                {
                    LogResponseWasEmptyWithDetails(cpt);
                }

                if (!Automated)
                {
                    Console.WriteLine($"Enter to go back to Skysetuptool");
                    Console.ReadLine();
                }
            }
            catch (Exception ex)
            {
                string msg = "Something went wrong. See supplied error message in file " + _args.FullPathToOutputFile;
                _logger.JalviviaError(ex, msg);
                if (!Automated)
                {
                    Console.WriteLine(msg);
                }

                // The exception is rethrown after logging, so the caller still sees the failure.
                throw;
            }
        }
        private static bool DisplayHelp(Dictionary<string, string> arguments)
        {
            // An argument count of one triggers help, whatever that argument is.
            if (arguments.GetValueOrDefault("--help", "") == "--help" || arguments.Count == 1)
            {
                Console.WriteLine("Valid Arguments:");
                Console.WriteLine($"--Using this tool will give you credentials needed for connecting SUITE to SPAPI_API\n" +
                                    $"--contract-id (the contract id for the license, not the API-key){Environment.NewLine} \n" +
                                    $"--customer-name {Environment.NewLine} \n" +
                                    $"--output-directory (Where the certificate information is written to. default /tmp) {Environment.NewLine} \n" +
                                    $"--connect-host (ip address or hostname par of tenant address, exclude 'http:\\\\'. Default localhost) {Environment.NewLine} \n" +
                                    $"--timeout (server timeout on the curl cmd std 10 sec) {Environment.NewLine} \n" +
                                    $"--automated=yes (yes)"
                    );

                return true;
            }

            return false;
        }

        public string GetTenantFileName()
        {
            // Spaces are removed so the name works as a file name; a null customer name gives
            // tenantresponse_.txt, because concatenating null adds nothing.
            return _responseFile + _args.CustomerName?.Trim().Replace(" ", "") + ".txt";
        }

        private void ParseArguments(Dictionary<string, string> args)
        {
            // Nothing is parsed unless automated is yes or y in any case; without it, contract id
            // and customer name stay blank and the run goes to the interactive prompts.
            if (IsYes(args.GetValueOrDefault("automated", "no")))
            {
                if (args.Count >= 2)
                {
                    ExtractAndCheckContractIdArg(args);

                    ExtractAndCheckCustomerName(args);

                    args.TryGetValue("connect-host", out string? connectHost);
                    _args.ConnectHost = connectHost;

                    if (args.TryGetValue("output-directory", out string? outputDirectory) && !string.IsNullOrWhiteSpace(outputDirectory))
                    {
                        _responseFileDirectory = outputDirectory;
                    }

                    args.TryGetValue("timeout", out string? timeoutValue);
                    // A missing or non-numeric timeout parses to 0 and leaves the existing value
                    // in _args untouched; only positive values are taken.
                    int.TryParse(timeoutValue, out int timeout);
                    if (timeout > 0)
                    {
                        _args.Timeout = timeout;
                    }
                }
            }
        }
        /// <summary>
        /// Throws ArgumentException on a blank name; RunInner's catch logs and rethrows it.
        /// </summary>
        private void ExtractAndCheckCustomerName(Dictionary<string, string> args)
        {
            args.TryGetValue("customer-name", out string? customerName);
            _args.CustomerName = customerName;
            if (string.IsNullOrWhiteSpace(_args.CustomerName))
            {

                throw new ArgumentException("Missing value for required argument customer-name");
            }
        }

        private void ExtractAndCheckContractIdArg(Dictionary<string, string> args)
        {
            args.TryGetValue("contract-id", out string? contractId);
            _args.ContractId = contractId;
            if (string.IsNullOrWhiteSpace(_args.ContractId))
            {
                throw new ArgumentException("Missing value for required argument contract-id");
            }
        }

        /// <summary>
        /// Accepts yes or y, ignoring case; null, blank or any other text is false.
        /// </summary>
        private static bool IsYes(string? automated) =>
            !string.IsNullOrWhiteSpace(automated) &&
            (automated.Equals("yes", StringComparison.InvariantCultureIgnoreCase) ||
            automated.Equals("y", StringComparison.InvariantCultureIgnoreCase));

        /// <summary>
        /// Returns true if the contract id and customer name have been supplied as arguments.
        /// This way, we don't go into manual mode if the user has already supplied them.
        /// </summary>
        private bool IsAutomated()
        {
            return !string.IsNullOrWhiteSpace(_args.ContractId) && !string.IsNullOrWhiteSpace(_args.CustomerName);
        }

        private void WriteInstructions()
        {
            Console.WriteLine("Starting Tenant-create process.");
            Console.WriteLine("You need to have access to:\n* Contract Id \n* Customer name \n* Hostname(FQDN) or IP of Connect Management-server. (No protocol(http://) or port)");
            Console.WriteLine("The api uses the following address: " + _args.FullTenantUrl);
            Console.WriteLine("The result you get from this procedure needs to be manually entered into the Config tool on the Suite server");
            Console.WriteLine("Enter to continue. Press Ctrl-C to abort.");
        }

        /// <summary>
        /// Any reply containing the text Error anywhere is written to the output file with the
        /// prefix ERROR: and is not parsed.
        /// </summary>
        private void HandleNonEmptyResponse(CurlPostTenant cpt)
        {
            if (!cpt.Response.Contains("Error"))
            {
                var parsedPayload = ParseResponse(cpt.Response); //deserialize the response

                // A reply that fails to deserialize or lacks a tenant id only prints a message; no
                // file is written in that case.
                if (string.IsNullOrEmpty(parsedPayload?.TenantId))
                {
                    Console.WriteLine("Unable to parse response from SPAPI.");
                    return;
                }

                WriteToConsole(parsedPayload);
                WriteToFile(parsedPayload, _args.FullPathToOutputFile);

                if (File.Exists(_args?.FullPathToOutputFile))
                {
                    Console.WriteLine("The result is also put in a file in container: " + _args.FullPathToOutputFile);
                }
            }
            else
            {
                File.WriteAllText(_args.FullPathToOutputFile, "ERROR:" + cpt.Response);
            }
        }

        private void LogResponseWasEmptyWithDetails(CurlPostTenant curledTenant)
        {
            // Verbatim interpolated string: doubled quotes appear as literal quotes in the text,
            // and the curl argument line is appended for diagnosis.
            string msg = @$"Failed to create tenant
Maybe something with the url or is the management host down. Make sure host does not include special characters.
Timeout is: {_args.Timeout} seconds"");
ARGS:{Environment.NewLine}{curledTenant.GetCommandLineArgument()}"")";
            // In automated mode the message goes into the result file, the same file that would
            // otherwise hold the key and secret.
            if (Automated)
            {
                File.WriteAllText(_args.FullPathToOutputFile, msg);
            }
            else
            {
                Console.WriteLine(msg);
            }
        }

        private static void DeleteExistingResponseFiles()
        {
            // Deletes every file whose name starts with tenantresponse_ in the directory, so a
            // result from an earlier run can't be taken as the outcome of this one.
            var responsefiles = new DirectoryInfo(_responseFileDirectory)?.EnumerateFiles(_responseFile + "*");
            if (responsefiles != null)
            {
                responsefiles.ToList().ForEach((f) => f.Delete());
            }
        }

        /// <summary>
        /// Returns null for empty input or for JSON that fails to deserialize; the failure is
        /// logged, not thrown.
        /// </summary>
        private TenantResponsePayload ParseResponse(string response)
        {
            if (string.IsNullOrEmpty(response))
            {
                return null;
            }

            TenantResponsePayload parsedPayload = null;

            try
            {
                parsedPayload = JsonConvert.DeserializeObject<TenantResponsePayload>(response);
            }
            catch (Exception ex)
            {
                _logger.JalviviaError($"Could not parse the payload {ex}");
            }

            return parsedPayload;
        }

        private static void WriteToConsole(TenantResponsePayload parsedPayload)
        {
            Console.WriteLine("GW Tenant-Key:" + Environment.NewLine + parsedPayload?.TenantId);
            Console.WriteLine("GW Tenant Secret: " + Environment.NewLine + parsedPayload?.ClientSecret);
        }


        private static void WriteToFile(TenantResponsePayload parsedPayload, string fullPath)
        {
            if (string.IsNullOrEmpty(fullPath))
            {
                return;
            }

            // Any path containing .. is rejected with ArgumentException before anything is
            // written.
            if (fullPath.Contains(".."))
            {
                throw new ArgumentException("Invalid file path");
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"GW Tenant-Key:{Environment.NewLine}{parsedPayload?.TenantId}");
            sb.AppendLine($"GW Tenant Secret: {Environment.NewLine}{parsedPayload?.ClientSecret}");

            File.WriteAllText(fullPath, sb.ToString());
        }

        private void GetInputFromConsole()
        {
            // A blank answer skips the remaining prompts and jumps to the ArgsRequiredValues
            // check; values kept from earlier passes still count, so the loop ends as soon as all
            // three required values are present.
            do
            {
                Console.WriteLine("Contract Id:");
                string? tmpInput = Console.ReadLine()?.Trim();

                if (string.IsNullOrWhiteSpace(tmpInput))
                {
                    continue;
                }
                _args.ContractId = NotEmptyInput(tmpInput);

                Console.WriteLine("CustomerName:");
                tmpInput = Console.ReadLine()?.Trim();

                if (string.IsNullOrWhiteSpace(tmpInput))
                {
                    continue;
                }
                _args.CustomerName = NotEmptyInput(tmpInput);


                Console.WriteLine("Connect host(Without protocol, just ip or base-DNS name): ");
                 tmpInput = Console.ReadLine()?.Trim();
                
                if (string.IsNullOrWhiteSpace(tmpInput))
                {
                    continue;
                }
                
                _args.ConnectHost = NotEmptyInput(tmpInput);
                
                

            } while (!ArgsRequiredValues());

            Console.WriteLine($"Registered Input: {Environment.NewLine} " +
                              $"\nContract ID: {_args.ContractId} " +
                              $"\nNAME: {_args.CustomerName} " +
                              $"\nURL: {_args.FullTenantUrl}");

            Console.WriteLine("Enter to continue. Ctrl+c to abort.");
            Console.ReadLine();
        }

        /// <summary>
        /// Checks FullTenantUrl rather than ConnectHost, so the test follows whatever URL _args
        /// builds from the host.
        /// </summary>
        private bool ArgsRequiredValues()
        {
            if (string.IsNullOrEmpty(_args.ContractId) ||
            string.IsNullOrEmpty(_args.CustomerName) ||
            string.IsNullOrEmpty(_args.FullTenantUrl))
            {
                Console.WriteLine("One or more arguments are empty");
                return false;
            }
            return true;
        }
        private string NotEmptyInput(string tmpInput)
        {
            if (!string.IsNullOrEmpty(tmpInput))
            {
                // Removes control characters U+0000 to U+001F, such as tabs or escape codes,
                // before trimming.
                tmpInput = Regex.Replace(tmpInput, @"[\u0000-\u001F]", string.Empty);
                return tmpInput.Trim();

            }
            Console.WriteLine("Input Error");
            return string.Empty;
        }

    }
}
