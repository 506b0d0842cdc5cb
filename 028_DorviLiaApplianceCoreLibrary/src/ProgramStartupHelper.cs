/*
 * Recognises command-line switches by comparing each trimmed, lowercased argument with fixed
 * spellings, and collects "-name value" pairs into a dictionary. The help, debugging and flexible
 * checks all go through one private matcher, so they share its trimming and case rules. Null or
 * empty argument arrays give false or an empty result rather than an error.
 */
namespace DorviLia.Appliance.Core.Library
{
    public static class ProgramStartupHelper
    {
        // Default strings of arguments
        public const string DEFAULT_ARGUMENT_HELP = "help";
        public const string DEFAULT_ARGUMENT_HELP_COMPACT = "h";
        public const string DEFAULT_ARGUMENT_DEBUGGING = "debugging";

        /// <summary>
        /// Try to match with a set of argument alternatives.
        /// --help,-help,-h
        /// 
        /// (There are some flexibility in how the argument is written)
        /// 
        /// </summary>
        /// <returns></returns>
        public static bool WasStartedWithArgument_help(string[] args)
        {
            if (args != null && args.Length > 0)
            {
                // Any of the three spellings anywhere in args is enough; their order does not
                // matter.
                if(WasStartedWithArgumentCaseinsensitive(args, "--help"))
                    return true;
                if(WasStartedWithArgumentCaseinsensitive(args, "-help"))
                    return true;
                if(WasStartedWithArgumentCaseinsensitive(args, "-h"))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Try to match with a set of argument alternatives.
        /// --debugging
        /// -debugging
        /// 
        /// </summary>
        /// <returns></returns>
        public static bool WasStartedWithArgument_debugging(string[] args)
        {
            if (args != null && args.Length > 0)
            {
                if (WasStartedWithArgumentCaseinsensitive(args, "--debugging"))
                    return true;
                if (WasStartedWithArgumentCaseinsensitive(args, "-debugging"))
                    return true;
            }
            return false;
        }

        public static bool WasStartedWithFlexible(string[] args, string argument)
        {
            // A null, empty or whitespace-only switch name gives false.
            if (args != null && args.Length > 0&& !String.IsNullOrWhiteSpace(argument))
            {

                // " --Port " becomes "port", and then both "--port" and "-port" are accepted.
                argument = argument.Trim().ToLower();
                if (argument.StartsWith("--"))
                {
                    argument = argument.Substring(2).Trim().ToLower();
                }
                else if (argument.StartsWith("-"))
                {
                    argument = argument.Substring(1).Trim().ToLower();
                }

                if (WasStartedWithArgumentCaseinsensitive(args, "--"+argument))
                    return true;
                if (WasStartedWithArgumentCaseinsensitive(args, "-" + argument))
                    return true;
            }
            return false;
        }


        /// <summary>
        /// Only one string to match with
        /// Strict case insensitive.
        /// </summary>
        /// <param name="args"></param>
        /// <param name="argument"></param>
        /// <returns></returns>
        private static bool WasStartedWithArgumentCaseinsensitive(string[] args, string argument)
        {
            if (args != null && args.Length > 0)
            {
                foreach (string str in args)
                {
                    // Only the program arguments are trimmed and lowercased, so the switch passed
                    // in must already be lowercase: " --HELP " matches "--help", but a switch
                    // passed as "--Help" never matches.
                    if (!string.IsNullOrEmpty(str) && str.Trim().ToLower() == argument)
                        return true;
                }
            }
            return false;

        }

        /// <summary>
        /// ["-port","80","-v","-name","x"] gives {"-port":"80","-name":"x"}; keys keep their dashes
        /// and case, and "-v" is skipped because the next item starts with '-'.
        /// </summary>
        public static Dictionary<String,String> GetAllArgumentsThatHasAnValue(string[] args)
        {
            try
            {
                var argument_values = new Dictionary<string, string>();
                // The last argument can only be a value, never a key, so the loop stops one short.
                for (int i = 0; i < args.Length - 1; i++)
                {
                    // A negative number such as "-5" starts with '-', so it is never taken as a
                    // value.
                    if (args[i].StartsWith("-") && !args[i+1].StartsWith("-"))
                    {
                        // Add throws on a repeated key, which the catch below turns into an empty
                        // dictionary: ["-a","1","-a","2"] returns nothing; a null array or null
                        // item ends the same way.
                        argument_values.Add(args[i], args[i + 1]);
                    }
                }
                return argument_values;
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to process application arguments. " + e.Message);
                return new Dictionary<string, string>();
            }
        }

    }
}
