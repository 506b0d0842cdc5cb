/*
 * Prints the result of EncryptionHelper.tryEncrypt for text taken from --text or, when that
 * argument is absent, from the TEXT_TO_ENCRYPT environment variable.
 */
using DorviLia.Appliance.Core.Library;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DorviLia.SetupTools.Commands
{
    class EncryptPasswordCommand : ISetupCommand
    {
        public Task<bool> Execute(Dictionary<string, string> arguments, bool isHelp)
        {
            if (!arguments.TryGetValue("text", out string? text))
            {
                text = Environment.GetEnvironmentVariable("TEXT_TO_ENCRYPT");
                // Only the environment fallback is checked for emptiness; a present but empty
                // --text= is passed on as is.
                if (string.IsNullOrEmpty(text))
                {
                    Console.WriteLine("Missing --text=<text to encrypt>");
                    return Task.FromResult(true);
                }
            }

            Console.WriteLine(EncryptionHelper.tryEncrypt(text));

            return Task.FromResult(true);

        }
    }
}
