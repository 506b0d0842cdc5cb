/*
 * Implements encryptbootstrap. After printing a notice, it only reads
 * StaticConfigurations.GetDecryptedSystemBootstrap and discards the value, so any work beyond the
 * message happens inside that property getter.
 */
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Database;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DorviLia.SetupTools.Commands
{
    class EncryptBootstrapCommand : ISetupCommand
    {
        public Task<bool> Execute(Dictionary<string, string> arguments, bool isHelp)
        {
            Console.WriteLine("Encrypting password in bootstrap");

        _ = StaticConfigurations.GetDecryptedSystemBootstrap;
        
            return Task.FromResult(true);
        }
    }
}
