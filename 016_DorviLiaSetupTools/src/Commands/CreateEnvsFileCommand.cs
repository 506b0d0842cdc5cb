/*
 * Writes the process environment to /envs as one KEY='value' line per variable, skipping a short
 * ignore list. BuildEnvsContent walks the variables and passes each value through
 * RemoveExistingQuotes, ParseBoolToLower and SingleQuoteValue, in that order. Execute writes the
 * result, overwriting any existing file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace DorviLia.SetupTools.Commands
{
    public class CreateEnvsFileCommand : ISetupCommand
    {
        /// <summary>
        /// Matched with List.Contains, so names must match exactly and case-sensitively: 'Path'
        /// would not be skipped.
        /// </summary>
        private List<string> _ignoreVars;
        private const string _envsFilePath = "/envs";

        public CreateEnvsFileCommand() {
            _ignoreVars = new List<string>() { 
                "_", 
                "PATH",
                "HOME",
                "PWD"
            };
        }

        public Task<bool> Execute(Dictionary<string, string> arguments, bool isHelp)
        {
            string envsContent = BuildEnvsContent();
            try
            {
                File.WriteAllText(_envsFilePath, envsContent);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to write to /envs. " + ex.Message);
                // A write failure yields false, which makes the process exit with code 1.
                return Task.FromResult(false);
            }
            return Task.FromResult(true);
        }

        internal string BuildEnvsContent()
        {
            var sb = new StringBuilder();

            foreach (DictionaryEntry env in Environment.GetEnvironmentVariables())
            {
                if (_ignoreVars.Contains((string)env.Key))
                    continue;

                // A null value becomes an empty string, so the helpers below never see null.
                // Example: '  "True" ' trims to "True", loses its quotes to become True, lowers to
                // true and is written as KEY='true'.
                string value = env.Value?.ToString()?.Trim() ?? "";

                value = RemoveExistingQuotes(value);
                value = ParseBoolToLower(value);

                sb.AppendLine($"{env.Key}={SingleQuoteValue(value)}");
            }

            return sb.ToString();
        }

        private static string ParseBoolToLower(string value)
        {
            if (bool.TryParse(value, out var parsed))
            {
                value = parsed.ToString().ToLower();
            }
            return value;
        }

        private static string RemoveExistingQuotes(string value)
        {
            if (value.StartsWith('\'') && value.EndsWith('\''))
            {
                // Trim removes every leading and trailing quote, not just one pair. A lone '
                // passes both tests and becomes empty.
                value = value.Trim('\'');
            }
            if (value.StartsWith('\"') && value.EndsWith('\"'))
            {
                value = value.Trim('"');
            }

            return value;
        }

        private static string SingleQuoteValue(string value)
        {
            // Empty values come back unquoted, giving a bare KEY= line.
            if ((value == null) || (value == string.Empty))
                return value;

            return '\'' + value + '\'';
        }
    }
}
