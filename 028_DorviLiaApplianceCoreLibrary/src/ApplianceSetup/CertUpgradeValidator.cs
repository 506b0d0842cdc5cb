/*
 * Checks the signatures of an upgrade archive. IsSignatureValid unzips it into a fixed scratch
 * folder and runs a bash verification script over the extracted files. It deletes the scratch
 * folder through finally, whether the check passes, fails or throws. Certificate paths reach the
 * script through process environment variables, and files in the override folder take precedence
 * over the defaults. The unzip and the script are each polled every 100 ms until done, and their
 * exit codes decide the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library;
using DorviLia.Core.Library;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.Appliance.Core.Library.ApplianceSetup
{
    public class CertUpgradeValidator : IUpgradeValidator
    {
        private readonly ILoggerFactory _loggerFactory;
        private readonly ILogger<CertUpgradeValidator> _logger;
        private const string _certDefaultFolder = @"/usr/local/etc/dorvilia/certs/signing_cert";
        private const string _certOverrideFolder = @"/certs/signing_cert";
        private const string _tmpFolder = @"/var/db/tmp";
        private readonly string _certPath = Path.Combine(_certDefaultFolder, "cert.pem");
        private readonly string _caRootPath = Path.Combine(_certDefaultFolder, "ca_root.pem");
        private readonly string _overrideCertPath = Path.Combine(_certOverrideFolder, "cert.pem");
        private readonly string _overrideCaRootPath = Path.Combine(_certOverrideFolder, "ca_root.pem");
        /// <summary>
        /// A fixed path shared by all instances, which CleanUp deletes recursively after each
        /// validation.
        /// </summary>
        private readonly string _tmpUnzipFolder = Path.Combine(_tmpFolder, "sigcheck");

        public CertUpgradeValidator(ILoggerFactory loggerFactory)
        {
            _loggerFactory = loggerFactory;
            _logger = loggerFactory.CreateLogger<CertUpgradeValidator>();
        }

        public bool IsSignatureValid(string filename)
        {
            try
            {
                if (!Unzip(filename))
                {
                    return false;
                }

                return ValidateSignatures();
            }
            finally
            {
                // Runs even when Unzip fails or throws, so leftovers from a partial extraction are
                // removed.
                CleanUp();
            }
        }

        private void CleanUp()
        {
            if (Directory.Exists(_tmpUnzipFolder))
            {
                Directory.Delete(_tmpUnzipFolder, true);
            }
        }

        private bool Unzip(string filename)
        {
            // Only the parent folder is created here, and the unzip step is given the sigcheck
            // subfolder as its target.
            if (!Directory.Exists(_tmpFolder))
            {
                Directory.CreateDirectory(_tmpFolder);
            }

            using UnzipFiles unzip = new (_loggerFactory.CreateLogger<UnzipFiles>(), filename, _tmpUnzipFolder);
            // There is no timeout, so this waits as long as the unzip runs.
            while (!unzip.IsDone)
            {
                Thread.Sleep(100);
            }
            if (unzip.GetExitCode() != 0)
            {
                _logger.JalviviaError($"Failed to unzip {filename} to {_tmpUnzipFolder}");
                _logger.JalviviaError(unzip.GetAnyOutput() ?? "");
                return false;
            }

            return true;
        }

        private bool ValidateSignatures()
        {   

            // Defaults are set first and then overwritten file by file, so each path is chosen on
            // its own. With only an override cert.pem present, the signing cert comes from the
            // override folder and the CA root from the default folder. These variables are set for
            // the whole process rather than passed to the script directly.
            Environment.SetEnvironmentVariable("SIGNING_CERT_FILE", _certPath);
            Environment.SetEnvironmentVariable("CA_CERT_FILE", _caRootPath);

            if (File.Exists(_overrideCertPath))
            {
                Environment.SetEnvironmentVariable("SIGNING_CERT_FILE", _overrideCertPath);
            }

            if (File.Exists(_overrideCaRootPath))
            {
                Environment.SetEnvironmentVariable("CA_CERT_FILE", _overrideCaRootPath);
            }

            return VerifySignaturesInFolder(_tmpUnzipFolder);
        }

        /// <summary>
        /// Public, so a folder can be checked directly. In that case the certificate variables are
        /// whatever the process environment already holds.
        /// </summary>
        public bool VerifySignaturesInFolder(string folder)
        {
            using BashRunScript script = new BashRunScript(_loggerFactory.CreateLogger<BashRunScript>(), DorviLiaOsTypes.Linux,
                        new List<string> { "/usr/local/share/scripts/verify_signatures_in_folder.sh", folder }, runSynchronized: false);

            while (!script.IsDone)
            {
                Thread.Sleep(100);
            }
            string? output = script.GetAnyOutput();
            // A non-zero exit code means failure, and any output is logged as an error. On
            // success, output is logged at debug level.
            if (script.GetExitCode() != 0)
            {
                _logger.JalviviaError("Failed to validate signatures");
                if (!string.IsNullOrEmpty(output))
                {
                    _logger.JalviviaError($"{output}");
                }
                return false;
            }

            if (!string.IsNullOrEmpty(output))
            {
                _logger.JalviviaDebug($"{output}");
            }

            return true;
        }
    }
}
