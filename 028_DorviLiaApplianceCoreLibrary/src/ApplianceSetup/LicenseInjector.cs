/*
 * Stores a license in the database: either an online API key from the VELDELOR_APIKEY argument or
 * environment variable, or an offline license read from offlinelicense.txt in the config folder.
 * RunInner checks which sources are present and uses the offline file when both are. Each store
 * path asks for confirmation, skips the write when the database already holds the same value, and
 * saves through a helper that also publishes the change. Any failure while storing prints the
 * formatted exception and ends the process, with exit code 1 for the API key and 2 for the offline
 * license.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.Core.Library;
using DorviLia.Core.Library.Log;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.DalroTra.Client;
using System;
using System.Collections.Generic;
using System.IO;

namespace DorviLia.Appliance.Core.Library.ApplianceSetup
{   
    public class LicenseInjector : AbstractManager
    {   
        static readonly string _programPurpose = "Stores either an online license (=APIKEY) or an offline license in the database." + Environment.NewLine;
        static readonly string _apikeyEnvName = "VELDELOR_APIKEY";
        static readonly string _offlinefileFullpath = Path.Combine(FilepathsHelper.Get_configfolder_DORVILIA(), "offlinelicense.txt");

        private readonly ILogger<LicenseInjector> _logger;
        private readonly IDbConnectionFactory _dbFactory;
        public LicenseInjector(DorviLiaOsTypes ostype, IDbConnectionFactory dbConnectionFactory, ILogger<LicenseInjector> logger) : base("dorvilia_setuptools.log", true, ostype, false, true, true)
        {
            _dbFactory = dbConnectionFactory;
            _logger = logger;
        }

        public override void ShowHelp()
        {
            Console.WriteLine(new string('-', 20));
            Console.WriteLine("--m=setlicense");
            Console.WriteLine(_programPurpose);
            Console.WriteLine(new string('-', 20));

            // Each line falls back to an empty line if toA returns null.
            Console.WriteLine(toA(_apikeyEnvName, "", $"To set APIKEY, use either startup argument '--{_apikeyEnvName}', or " +
                $"set the environment variable '{_apikeyEnvName}' before running skysetuptools.") ?? "");

            Console.WriteLine(toA("", "", $"To set offline license, put the offline license in the file '{_offlinefileFullpath}' before running skysetuptools.") ?? "");



            Console.WriteLine(toA("yes", "", "Answer yes on all questions (non-interactive)") ?? "");

        }

        public override void RunInner(Dictionary<string, string> arguments)
        {
            
            // Also true for an empty key, since only null counts as absent.
            bool isApikeyDefined = IsApikey(arguments);
            bool isOfflinelicenseDefined = IsOfflineLicense();

           
            // With neither source present, the run only logs hints and changes nothing.
            if (isApikeyDefined == false && isOfflinelicenseDefined == false)
            {
                _logger.JalviviaInformation($"Nothing to do; skipped updating apikey/offline license in the database.");
                _logger.JalviviaInformation($"In order to enable online license, insert license key into {_apikeyEnvName} variable in config file and restart services");
                _logger.JalviviaInformation($"In order to enable offline license, please insert license key into offlinelicense.txt file");
                return;
            }

            // Asks before injecting
           
            bool isForceYes = arguments.TryGetValue("yes", out _);

            PrintProgramHeader("DorviLia Apikey Injector");

           

            // The offline file takes precedence; an API key given at the same time is ignored in
            // this run.
            if (isOfflinelicenseDefined)
            {
                // The file is read again here; IsOfflineLicense has already checked that it exists
                // and is not blank.
                var offlinelicense = GetOfflineLicenseFromFile().Trim();
                // isForceYes depends only on the presence of the yes key; its value is ignored.
                StoreOfflineLicenseInDatabase_withInteractivity(arguments, offlinelicense, isForceYes);
            }
            else
            {
                string apikey = GetValue_fromArgumentsOrEnvironment(arguments, _apikeyEnvName).Trim();
                StoreApiKeyInDatabase_withInteractivity(apikey, isForceYes);
            }

        }

        private void StoreApiKeyInDatabase_withInteractivity(string apikey, bool isForceYes)
        {
            try
            {
                string programPurpose = "This program will store the license APIKEY in the database.";
                

                string question = $"Do you want to store the apikey '{apikey}' in  the database?";
                // On a no answer the method waits for a key press and returns without touching the
                // database.
                if (Continue(programPurpose, question, isForceYes) == false)
                {
                    Console.WriteLine("Press any key to continue");
                    Console.ReadKey();
                    return;
                }

                ConfigDbApikeyHelper configDbApikeyHelper = new(_dbFactory);
                string currentApikey = configDbApikeyHelper.GetApikey();
                // Exact, case-sensitive comparison; an identical key is neither saved nor
                // published again.
                if (string.Equals(apikey, currentApikey))
                {

                    _logger.JalviviaInformation($"Nothing to do; the apikey '{apikey}' in the database was the same as the one to inject from environment variable '{_apikeyEnvName}'.");
                    return;
                }
                configDbApikeyHelper.SaveApikeyAndPublish(apikey);

                string message = $"The license APIKEY '{apikey}' has been stored in the database.";
                _logger.JalviviaInformation(message);
            }
            catch (Exception e)
            {
                string err = ExceptionHelper.GetFormattedException(e);
                WriteLine(err);
                // Ends the whole process with exit code 1 instead of returning to the caller.
                Environment.Exit(1);
            }
        }

        private bool IsApikey(Dictionary<string, string> arguments)
        {
            var apikey = GetValue_fromArgumentsOrEnvironment(arguments, _apikeyEnvName);
            return apikey != null;
        }


        /// <summary>
        /// Returns null when the file is missing or holds only whitespace, otherwise the trimmed
        /// content.
        /// </summary>
        private string GetOfflineLicenseFromFile()
        {
            string offlineFilePath = _offlinefileFullpath;
            if (!File.Exists(offlineFilePath))
            {
                return null;
            }

            string offlinelicense = File.ReadAllText(offlineFilePath);

            if (string.IsNullOrWhiteSpace(offlinelicense))
            {
                return null;
            }

            return offlinelicense.Trim();
        }

        private bool IsOfflineLicense()
        {
            return GetOfflineLicenseFromFile() != null;
        }
        private void StoreOfflineLicenseInDatabase_withInteractivity(Dictionary<string, string> arguments, string newOfflinelicense, bool isForceYes)
        {
            try
            {
                string programPurpose = "This program will inject offline license into the database.";

                string question = $"Do you want to store the offsite license that is in '{_offlinefileFullpath}' in  the database?";
                if (Continue(programPurpose, question, isForceYes) == false)
                {
                    Console.WriteLine("Press any key to continue");
                    Console.ReadKey();
                    return;
                }

                ConfigDbOfflinelicenseHelper configDbOfflinelicenseHelper = new(_dbFactory);
                string currentOfflinelicense = configDbOfflinelicenseHelper.GetOfflineLicenseRaw();
                // The file content is compared exactly with the raw stored value, so any
                // difference in the text counts as a new license.
                if (string.Equals(newOfflinelicense, currentOfflinelicense))
                {
                    _logger.JalviviaInformation("Nothing to do; the offline license in the database already was the same as the one in the file.");
                    return;
                }

                // A blank machine id is turned into null before parsing.
                string machineId = GetValue_fromArgumentsOrEnvironment(arguments, ConfigurationEnvironmentvariablename.LICENSE_MACHINEID);
                if (string.IsNullOrWhiteSpace(machineId))
                {
                    machineId = null;
                }

                // Parse only
                GatsbyLicenseParser lp = new GatsbyLicenseParser(_logger);
                // The license is parsed only to check it against the machine id; a null result
                // throws, so an unparsable license never reaches SaveOfflinelicenseAndPublish.
                DorviLia.DalroTra.Models.DorviLiaLicense? ls = lp.ParseLicense(newOfflinelicense, machineId);
                if (ls == null)
                {
                    throw new Exception($"Unable to parse the license, either the new offline license in the file '{_offlinefileFullpath}' is invalid " +
                        $"or the machineId '{machineId}' is not as expected." +
                        Environment.NewLine +
                        $"TIP! You can override MAC with startup argument or environment variable '{ConfigurationEnvironmentvariablename.LICENSE_MACHINEID}");
                }

                configDbOfflinelicenseHelper.SaveOfflinelicenseAndPublish(newOfflinelicense);

                // Length is the string's character count, reported as bytes.
                string message = $"The offline license has been updated with the content ({newOfflinelicense.Length} bytes) of the file '{_offlinefileFullpath}'.";
                _logger.JalviviaInformation(message);
            }
            catch (Exception e)
            {

                string err = ExceptionHelper.GetFormattedException(e);
                WriteLine(err);
                // Exit code 2 marks offline-license failures, including the parse exception thrown
                // above, apart from API key failures.
                Environment.Exit(2);
            }
        }

    }
}
