using Dapper;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.SMS.Library.EndpointMacros;
using DorviLia.SMS.Library.Models;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace DorviLia.SMS.Library
{
    /// <summary>
    /// Helper for generating macro scripts
    /// </summary>
    public class EndpointMacroHelper
    {
        private readonly ILogger<EndpointMacroHelper> _logger;
        private readonly IDbConnectionFactory _dbConnectionFactory;
        /// <summary>
        /// The lock belongs to this instance, so it only serializes token creation among callers
        /// that share this helper.
        /// </summary>
        private readonly object _lockObject;

        public EndpointMacroHelper(ILogger<EndpointMacroHelper> logger, IDbConnectionFactory dbConnectionFactory)
        {
            _logger = logger;
            _dbConnectionFactory = dbConnectionFactory;
            _lockObject = new object();
        }

        /// <summary>
        /// Generate the macro xml to send to the appliance
        /// </summary>
        /// <param name="macroScript"></param>
        /// <param name="macroName"></param>
        /// <returns></returns>
        public string GetMacroXML(string macroScript, string macroName)
        {
            // XElement escapes the script text, so < and & in the JavaScript arrive as valid XML.
            // Save with Overwrite replaces a macro of the same name, and Activate starts it within
            // the same command.
            return new XElement("Command",
                new XElement("Macros",
                    new XElement("Macro",
                        new XElement("Save",
                            new XElement("Name", macroName),
                            new XElement("Overwrite", "True"),
                            new XElement("body", macroScript)),
                        new XElement("Activate",
                            new XElement("Name", macroName)))
                    )
                ).ToString();
        }

        public string GetMacroRemovalXML(string macroName)
        {
            return new XElement("Command",
                new XElement("Macros",
                    new XElement("Macro",
                        new XElement("Remove",
                            new XElement("Name", macroName)
                            )
                        )
                    )
                ).ToString();
        }

        public string GetUiExtensionRemovalXML(string panelId)
        {
            return new XElement("Command",
                new XElement("UserInterface",
                    new XElement("Extensions",
                        new XElement("Panel",
                            new XElement("Remove",
                                new XElement("PanelId", panelId))
                            )
                        )
                    )
                ).ToString();
        }

        /// <summary>
        /// Split the MacroNames from the server e.g. "DORVILIA_JoinById_v1.0.1" into MacroName e.g. "DORVILIA_JoinById" and Version "1.0.1"
        /// Compare it against the given prefix to see if it matches
        /// </summary>
        /// <param name="macroPrefix"></param>
        /// <param name="macroName"></param>
        /// <returns></returns>
        public bool MacroIsOfType(string macroPrefix, string macroName)
        {
            // The prefix goes into the pattern unescaped, so it must contain no regex
            // metacharacters. "DORVILIA_JoinById_v" matches "DORVILIA_JoinById_v1" and
            // "DORVILIA_JoinById_v2.5", but not "DORVILIA_JoinByIdPwd_v1". A second dot, as in
            // "v1.0.1", fails.
            var macroRegex = new Regex($"^{macroPrefix}" + @"\d+\.?\d*$");
            return macroRegex.IsMatch(macroName);
        }

        /// <summary>
        /// Each pattern must capture the value in group 1. Variables missing from the server script
        /// are skipped. A variable present there but missing on the endpoint fails the check.
        /// </summary>
        private bool VariablesHaveCorrectValues(string serverMacro, string endpointMacro, List<string> macroVariableRegexes)
        {
            foreach (var regexString in macroVariableRegexes)
            {
                var serverMatch = Regex.Match(serverMacro, regexString);
                
                if (serverMatch.Success)
                {
                    // Only validate variables if they are present in both macros
                    var endpointMatch = Regex.Match(endpointMacro, regexString);
                    if (!endpointMatch.Success)
                    {
                        return false;
                    }
                    // The only group in ipRegex is named, and .NET numbers it 1, so Groups[1] also
                    // reads it.
                    var serverValue = serverMatch.Groups[1].Value;
                    var endpointValue = endpointMatch.Groups[1].Value;

                    if (serverValue != endpointValue)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Compares if endpoint macro script matches server macro script
        /// Matches version numbers and the configurable variables e.g. appliance_ip and sip_domain
        /// </summary>
        /// <param name="serverMacro"></param>
        /// <param name="endpointMacro"></param>
        /// <param name="checkIpVariable"></param>
        /// <returns></returns>
        public bool EndpointHasLastestMacro(string serverMacro, string endpointMacro, bool checkIpVariable)
        {
            string ipRegex = @"const applianceIP = ""(?<applianceIP>[^;]+)"";";
            string versionRegex = @"//Version (?<versionNumber>[\d\.]+)";

            // Every macro needs versionRegex
            if(!Regex.IsMatch(endpointMacro, versionRegex))
            {
                // A device script without a version comment counts as outdated. Because this
                // returns before the server script is validated, the exceptions below are not
                // raised in that case.
                return false;
            }

            // Add config regex variables to compare different values in the variables
            var macroVariableRegexes = new List<string> {
                @"const dualScreenUriSuffix = ""([^;]*)"";",
                @"const sip_domain = ""([^;]*)"";",
                @"const show_google = (true|false);", 
                @"const show_teams = (true|false);",
                @"const show_zoom = (true|false);",             
                @"const connectSipDomain = ""([^;]*)"";",
            };

            if (checkIpVariable)
            {
                macroVariableRegexes.Add(ipRegex);

                // The pattern needs at least one character, so a server script with applianceIP =
                // "" also throws here.
                if (!Regex.IsMatch(serverMacro, ipRegex))
                {
                    throw new Exception("Each macro needs an applianceIP variable e.g. const applianceIP = \"127.0.0.1\"");
                }
            }

            if (!Regex.IsMatch(serverMacro, versionRegex))
            {
                throw new Exception("Each macro needs a comment with version number e.g. //Version 1.0.1");
            }

            // Only the first version comment counts, and versions are compared as text, so "1.0"
            // and "1.0.0" differ.
            var matchServerVersion = Regex.Match(serverMacro, versionRegex).Groups["versionNumber"].Value;
            var matchDeviceVersion = Regex.Match(endpointMacro, versionRegex).Groups["versionNumber"].Value;

            // Compare version
            bool versionCorrect = matchServerVersion == matchDeviceVersion;

            // Compare configuration variables with values
            bool variablesCorrect = VariablesHaveCorrectValues(serverMacro, endpointMacro, macroVariableRegexes);

            return versionCorrect && variablesCorrect;
        }

        /// <summary>
        /// A new token needs to be created if there is no row in the db table
        /// A token should NOT be a GUID because of risk of unintentionally generating a GUID with js code.
        /// Instead we use base64.
        /// </summary>
        /// <returns></returns>
        public virtual string GetBookingMacroToken()
        {
            lock (_lockObject)
            {
                using (var conn = _dbConnectionFactory.GetDbConnection())
                {
                    // With no rows, QueryFirstOrDefault gives null and ?. keeps the token null.
                    // With several rows, the first one returned is used.
                    var token = (string)conn.QueryFirstOrDefault(SQL_GET_TOKEN)?.token;
                    if (token != null)
                        return token;

                    // The 16 GUID bytes encode to 24 Base64 characters ending in "==", and these
                    // may include + and /.
                    var newToken = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
                    // The INSERT lists no columns, so the table's column order must be created_at,
                    // then token.
                    conn.Execute(SQL_INSERT_TOKEN, new { created_at = DateTimeOffset.UtcNow, token = newToken });
                    return newToken;
                }
            }
        }

        /// <summary>
        /// Gets the contents of the macro file
        /// </summary>
        /// <returns></returns>
        public virtual string GetRawMacro(MacroType macroType)
        {
            string fileName;
            if (macroType == MacroType.AutoDial)
                fileName = "AutoDial.js";
            else if (macroType == MacroType.ConnectControl)
                fileName = "ConnectControl.js";
            else if (macroType == MacroType.InRoomBooking)
                fileName = "BookNow.js";
            else if (macroType == MacroType.JoinById)
                fileName = "JoinById.js";
            else if (macroType == MacroType.JoinByIdPwd)
                fileName = "JoinByIdPwd.js";
            else if (macroType == MacroType.DualScreens)
                fileName = "DualScreens.js";
            else if (macroType == MacroType.Go)
                fileName = "Go.js";
            else
            {
                // A new MacroType needs a file mapping above, or it ends up here.
                throw new ArgumentException("Unknown macroType ");
            }

            // The file is read from EndpointMacros/Macros next to the executing assembly, on every
            // call.
            var path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                                    "EndpointMacros",
                                    "Macros",
                                    fileName);

            // A missing file is logged and gives an empty script. The callers' replacements then
            // have nothing to fill, and the saved body is empty.
            if (!File.Exists(path))
            {
                _logger.JalviviaError("Did not find macro file with path " + path);
                return string.Empty;
            }

            return File.ReadAllText(path);
        }

        #region Sql statements
        const string SQL_GET_TOKEN = @"SELECT token FROM telvaro.bookingmacro;";

        const string SQL_INSERT_TOKEN = @"INSERT INTO telvaro.bookingmacro
                                                  VALUES (
                                                            @created_at,
                                                            @token
                                                         );";
        #endregion
    }
}
