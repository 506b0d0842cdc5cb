/*
 * Boots the service: builds a standalone logger host from the fixed version info, points the
 * working directory at the executable folder, hooks a global unhandled-exception handler, tries to
 * load an envs file, then starts the scheduling service. The static logger fields set in Main are
 * what the handler logs through.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Container;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.SMS.Service
{
    public class Program
    {
        private static ILoggerFactory _earlyLoggerFactory = null;
        private static ILogger<Program> _earlyLogger = null;

        public static async Task Main(string[] args)
        {
            try
            {
                // The constructed object is not kept, so only its constructor's effects matter
                // here.
                new SynergyServicesStartupHelper(ProgramVersion.Version, args);
                using (var loggerhost = await ProgramVersion.Version.GetIndependentLoggerHost())
                {
                    _earlyLoggerFactory = loggerhost.Services.GetRequiredService<ILoggerFactory>();
                    _earlyLogger = loggerhost.Services.GetRequiredService<ILogger<Program>>();

                    // Relative paths then resolve against the install folder, not the directory
                    // the process was launched from.
                    Directory.SetCurrentDirectory(AppContext.BaseDirectory);
                    // Unsubscribing first leaves at most one subscription of this handler.
                    AppDomain.CurrentDomain.UnhandledException -= CurrentDomain_UnhandledException;
                    AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

                    // A failure to load the envs file is only a warning; startup goes on.
                    try
                    {
                        ContainerTools.LoadEnvsFileAndSetEnvironmentVariables();
                    }
                    catch (Exception envEx)
                    {
                        _earlyLogger.JalviviaWarning($"Failed with '{envEx.Message}' when trying to check and load the envs file.");
                    }

                    var tvm = new SchedulingServiceMain(_earlyLoggerFactory);
                    tvm.Start();
                    return;
                }
            }
            catch (Exception ex)
            {
                _earlyLogger.JalviviaCritical(ex);
                // A non-zero exit code reports the failed startup to whatever launched the
                // process.
                Environment.ExitCode = 1;
            }
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var exception = e.ExceptionObject as Exception;
            var senderContext = sender?.GetType().FullName ?? "Unknown";

            _earlyLogger.JalviviaCritical(exception, "'{senderContext}' failed due to the unexpected exception '{ErrorMessage}'", new object[] { senderContext, exception.Message });

            // After logging, the same exception object is rethrown.
            throw exception;
        }
    }

    public static class ProgramVersion
    {
        public static DorviLia.Core.Library.Log.StaticVersionInfo Version = new DorviLia.Core.Library.Log.StaticVersionInfo("JOIN", "40.40.832", "9261f9ec5", "GA");
    }

}
