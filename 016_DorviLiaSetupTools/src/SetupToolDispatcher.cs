/*
 * Turns the command line into a mode run. ParseArguments builds a name-to-value dictionary, IsHelp
 * prints usage when asked, and the --m value selects a keyed ISetupCommand whose Execute result
 * becomes the tool's success flag. Every failure path, exceptions included, comes back as false.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.ApplianceSetup;
using DorviLia.Core.Library;
using DorviLia.Core.Library.Log;
using DorviLia.Core.Library.Log.ModernLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DorviLia.SetupTools
{
    class SetupToolDispatcher
    {
        /// <summary>
        /// FormatArgument puts 23 characters before help text: two spaces, a 19-wide column and ':
        /// '. Twenty-two spaces plus ' --m=' therefore line mode names up under the descriptions.
        /// </summary>
        private static readonly string HelpFirstColumn = new string(' ', 22);
        private readonly ILogger<SetupToolDispatcher> _logger;
        private readonly IServiceProvider _serviceProvider;

        private const int WidthFirstHelpColumn = 19;

        public SetupToolDispatcher(IServiceProvider serviceProvider, ILogger<SetupToolDispatcher> logger)
        {
            _serviceProvider = serviceProvider;
            _logger = logger;
        }

        public async Task<bool> Execute(string[] args)
        {
            try
            {
                var arguments = ParseArguments(args);

                // An absent --m leaves mode null. The help check runs before the null check, so
                // --help alone still prints usage.
                arguments.TryGetValue("m", out string? mode);

                var isHelp = IsHelp(arguments);

                // IsHelp has already printed usage; unless the mode accepts help, the run stops
                // with false.
                if (isHelp && !StartupModeStrings.SupportsHelpArgument(mode))
                {
                    return false;
                }

                if (string.IsNullOrEmpty(mode))
                {
                    Console.WriteLine("Missing --m, see --help for more information");
                    return false;
                }
                // Returns null rather than throwing when no command is registered under this key.
                var command = _serviceProvider.GetKeyedService<ISetupCommand>(mode);

                if (command == null)
                {
                    Console.WriteLine("Mode not found, not matching any of: " + string.Join(", ", StartupModeStrings.ModeList));
                    return false;
                }

                return await command.Execute(arguments, isHelp);
            }
            catch (Exception ex)
            {
                // Any exception from parsing, lookup or the command is logged with its formatted
                // details and reported as failure.
                string s = ExceptionHelper.GetFormattedException(ex, true);
                _logger.JalviviaError(s);
                return false;
            }
        }

        private static bool IsHelp(Dictionary<string, string> arguments)
        {
            // No arguments, or only skipped ones such as --debugging, count as a help request.
            if (arguments == null || arguments.Count == 0 || arguments.TryGetValue("help", out string? _))
            {
                Console.WriteLine($"Usage: {AppDomain.CurrentDomain.FriendlyName} [--m=<mode>] [--<mode-options>=..] [--debugging]");
                Console.WriteLine("Options:");
                Console.WriteLine("  --debugging        : Pause on startup waiting for an keypress. Giving you time to attach an remote debugger.");
                Console.WriteLine(FormatArgument("m", "mode", "Available modes (=functionality to run):"));

                foreach (string mode in StartupModeStrings.ModeList)
                {
                    Console.WriteLine(ModeHelpLine(mode));
                }

                return true;
            }
            else
            {
                return false;
            }
        }

        private static string ModeHelpLine(string mode)
        {
            return HelpFirstColumn + " --m=" + mode;
        }

        private static string FormatArgument(string arg, string argument, string help)
        {
            // An empty argument name omits the placeholder; FormatArgument("m", "mode", ...) gives
            // '--m=<mode>' padded to 19 characters.
            if (argument != string.Empty)
            {
                argument = "=<" + argument + ">";
            }

            var formattedArg = "--" + arg + argument;
            string helpText = $"  {formattedArg,-WidthFirstHelpColumn}: {help}";
            return helpText;
        }

        internal Dictionary<string, string> ParseArguments(string[] args)
        {
            Dictionary<string, string> arguments = new Dictionary<string, string>();

            foreach (string arg in args)
            {
                // StartsWith also matches --debugging and anything else beginning with --debug, so
                // such flags never reach the dictionary.
                if (arg.StartsWith("--debug", StringComparison.Ordinal) || arg.StartsWith("--version", StringComparison.Ordinal))
                {
                    continue;
                }
                string[] param = Array.Empty<string>();

                if (arg.StartsWith("--", StringComparison.Ordinal))
                {
                    // Replace strips every '--' in the text, value included. Split with a count of
                    // 2 keeps later '=' in the value: '--url=a=b' gives url and a=b.
                    param = arg.Replace("--", string.Empty).Split(new[] { '=' }, 2);
                }
                else if (arg.StartsWith("-", StringComparison.Ordinal))
                {
                    // Here every hyphen is removed, so '-db-name=x-y' becomes key dbname with
                    // value xy.
                    param = arg.Replace("-", string.Empty).Split(new[] { '=' }, 2);
                }

                // The first occurrence of a name wins and repeats are dropped. A flag without '='
                // maps to an empty string, as with --help.
                if (param.Length > 0 && !arguments.ContainsKey(param[0]))
                {
                    if (param.Length == 2)
                    {
                        arguments.Add(param[0], param[1]);
                    }
                    else if (param.Length == 1)
                    {
                        arguments.Add(param[0], string.Empty);
                    }
                }
            }

            return arguments;
        }
    }
}
