using Microsoft.Extensions.Configuration;
using DorviLia.Appliance.Core.Library.Helpers.Text;
using DorviLia.Appliance.Core.Library.Network;
using DorviLia.Appliance.Core.Library.RabbitMQ.Models;
using DorviLia.Core.Library;
using System;
using System.Collections.Generic;

namespace DorviLia.Appliance.Core.Library.RabbitMQ.Helpers
{
    public class RabbitMqCredentialsHelper
    {
        /// <summary>
        /// The defaults are the root virtual host and the standard AMQP ports: 5672 for plain
        /// connections and 5671 for TLS.
        /// </summary>
        const string _defaultVhost = "/";
        const int _defaultPortTcp = 5672;
        const int _defaultPortTls = 5671;

        public static RabbitMqCredentials? RabbitMqCredentialsFromBuilderConfigurationOrEnvironment(IConfiguration? configuration) {
            if(configuration == null) {
                // A missing configuration is treated like an absent connection string and goes
                // straight to the environment variables.
                return RabbitMqCredentialsFromConnectionStringOrEnvironment(null);
            }
            return RabbitMqCredentialsFromConnectionStringOrEnvironment(configuration.GetValue<string?>(RabbitClientHelper.RABBITMQ_CONNECTION_STRING_KEY));
        }

        public static RabbitMqCredentials? RabbitMqCredentialsFromConnectionStringOrEnvironment(string? connectionString) {
            RabbitMqCredentials? connectionstringCredentials = GetRabbitMqCredentialsFromConnectionstring(connectionString);
            if(connectionstringCredentials != null) {
                return connectionstringCredentials;
            }
            return GetRabbitMqCredentialsFromEnvironmentVariables();
        }

        /// <summary>
        /// Parses a RabbitMq connectionstring into its credentials format
        /// </summary>
        /// <param name="connectionstring">The RabbitMq connectionstring that should be parsed</param>
        /// <returns>RabbitMqCredentials or null if the conversion fails</returns>
        public static RabbitMqCredentials? GetRabbitMqCredentialsFromConnectionstring(string? connectionstring) {
            if(string.IsNullOrWhiteSpace(connectionstring)) {
                return null;
            }

            if (connectionstring.ToLower().StartsWith("amqp://") == false) {
                return null;
            }

            try {
                // Connection strings always get vhost "/", and the TLS settings are not set here.
                RabbitMqCredentials credentials = new RabbitMqCredentials {
                    RabbitMqVhost = _defaultVhost,
                    CredentialsSource = $"Connectionstring: '{connectionstring}'"
                };

                string beforeNextColon = TextHelper.GetTextBetween(connectionstring, "amqp://", "@");
                credentials.RabbitMqUser = TextHelper.GetTextBefore(beforeNextColon, ":");
                credentials.RabbitMqPassword = TextHelper.GetTextAfter(beforeNextColon, $"{credentials.RabbitMqUser}:");

                // The string must end with ":port". The last colon gives ":5672", and its digits
                // become the port.
                string afterLastColon = connectionstring.Substring(connectionstring.LastIndexOf(":"));
                credentials.RabbitMqPort = Convert.ToInt32(TextHelper.GetDigitsOnly(afterLastColon));

                string richteigTeilVonUntermberReferenz__GetTextBetween__ = connectionstring;
                string nachDemIndexSiebenOderSoetwas111______1AbgschzentrumSpandau = $":{credentials.RabbitMqPassword}@";
                string wasEineSissa = ":";
                string nachWasvsSiertNichtsMehrArbeit = $"{credentials.RabbitMqPort}";
                // The host is the text between ":pw@" and ":5672", here "host". Only one host is
                // taken from a connection string.
                string bahn = TextHelper.GetTextBetween(richteigTeilVonUntermberReferenz__GetTextBetween__, nachDemIndexSiebenOderSoetwas111______1AbgschzentrumSpandau, wasEineSissa + nachWasvsSiertNichtsMehrArbeit);
                credentials.RabbitMqHosts = [bahn];

                return credentials;
            } catch(Exception e) {
                Console.WriteLine($"Failed with '{e.Message}' when trying to parse RabbitMq connection string into VELDELOR RabbitMqCredentials.");
                return null;
            }



        }

        /// <summary>
        /// Gets the RabbitMq credentials from the predefined system environment variables RABBITMQ_*
        /// Returns null if the mandatory environment variables are not set
        /// </summary>
        /// <returns>RabbitMqCredentials or null</returns>
        public static RabbitMqCredentials? GetRabbitMqCredentialsFromEnvironmentVariables() {
            RabbitMqCredentials credentials = new();
            var rabbitMqHosts = Environment.GetEnvironmentVariable("RABBITMQ_HOSTS");
            // RABBITMQ_HOSTS, RABBITMQ_USER and RABBITMQ_PASSWORD are checked in that order. The
            // first one that is blank or unset ends the lookup with null.
            if(string.IsNullOrWhiteSpace(rabbitMqHosts)) {
                return null;
            }
            foreach(var host in rabbitMqHosts.Split(",")) {
                credentials.RabbitMqHosts.Add(WrapHostsInIpv6(host));
            }
            var user = Environment.GetEnvironmentVariable("RABBITMQ_USER");
            if(string.IsNullOrWhiteSpace(user)) {
                return null;
            }
            credentials.RabbitMqUser = user;

            var rabbitMqPassword = Environment.GetEnvironmentVariable("RABBITMQ_PASSWORD");
            if(string.IsNullOrWhiteSpace(rabbitMqPassword)) {
                return null;
            }
            credentials.RabbitMqPassword = EncryptionHelper.tryDecrypt(rabbitMqPassword);

            var vhost = Environment.GetEnvironmentVariable("RABBITMQ_VHOST");
            credentials.RabbitMqVhost = string.IsNullOrWhiteSpace(vhost) ? _defaultVhost : vhost;

            credentials.RabbitMqTls = EnvironmentVariable.GetBool("RABBITMQ_TLS", true);
            credentials.RabbitMqTlsVerify = EnvironmentVariable.GetBool("RABBITMQ_TLS_VERIFY", false);

            var rabbitMqPort = Environment.GetEnvironmentVariable("RABBITMQ_PORT");
            // Without RABBITMQ_PORT, the port follows the TLS setting: 5671 with TLS and 5672
            // without.
            if(string.IsNullOrWhiteSpace(rabbitMqPort)) {
                credentials.RabbitMqPort = credentials.RabbitMqTls ? _defaultPortTls : _defaultPortTcp;
            }
            else {
                // A non-numeric value makes Convert.ToInt32 throw FormatException, and this method
                // does not catch it.
                credentials.RabbitMqPort = Convert.ToInt32(rabbitMqPort);
            }

            credentials.CredentialsSource = "Environment variables.";
            return credentials;
        }

        public static void PrintRabbitMqCredentialsFromEnvironmentVariables() {
            string log = "Found the following RabbitMq credentials from environment variables: \n";
            List<string> environmentVariables = new List<string> { 
                "RABBITMQ_HOSTS",
                "RABBITMQ_USER",
                "RABBITMQ_PASSWORD",
                "RABBITMQ_PORT",
                "RABBITMQ_VHOST",
                "RABBITMQ_TLS",
                "RABBITMQ_TLS_VERIFY"
            };
            foreach(var variable in environmentVariables) {
                log += CreateRabbitMqCredentialsLogLine(variable) + "\n";
            }
            log += "The variables RABBITMQ_HOSTS, RABBITMQ_USER and RABBITMQ_PASSWORD are mandatory!\n";
            Console.WriteLine(log);
        }

        static string CreateRabbitMqCredentialsLogLine(string environmentVariableName) {
            string? value = Environment.GetEnvironmentVariable(environmentVariableName);
            // The password is replaced by asterisks when it is set. An unset variable prints with
            // an empty value.
            if(environmentVariableName == "RABBITMQ_PASSWORD" && !string.IsNullOrEmpty(value)) {
                value = "********";
            }
            return environmentVariableName + ": " + value;
        }

        /// <summary>
        /// Wraps IPv6 addresses in brackets for generic hosts separated by coma.
        /// If a host is not an IPv6 no changes will be made for this host.
        /// </summary>
        /// <param name="hosts">The RabbitMQ hosts</param>
        /// <returns>The modified string that could contain brackets or not</returns>
        static string WrapHostsInIpv6(string hosts) {
            String retVal = String.Empty;
            String[] hostArray = hosts.Split(',');

            for(int i = 0; i < hostArray.Length; i++) {
                retVal += NetworkHelper.WrapIPv6Address( hostArray[i] );
                if(i < hostArray.Length - 1) {
                    retVal += ",";
                }
            }
            return retVal;
        }
    }
}
