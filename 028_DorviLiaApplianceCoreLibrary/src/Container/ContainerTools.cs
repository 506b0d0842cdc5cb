/*
 * Detects a suite container by a marker file and copies the /envs file into the process
 * environment. The file is read through the internal, replaceable ContainerFileSystemHelper
 * property.
 */
using System;

namespace DorviLia.Appliance.Core.Library.Container
{
    public class ContainerTools
    {
        internal static IContainerFileSystemHelper ContainerFileSystemHelper { get; set; } = new ContainerFileSystemHelper();


        public static bool IsSuiteContainer()
            => System.IO.File.Exists(_isSuiteContainerFile);

        private static readonly string _envsFilePath = "/envs";

        private static readonly string _isSuiteContainerFile = "/is_suite_container";

        /// <summary>
        /// This function attempts to replicate the behavior of entrypoint in dockerfile containers
        /// </summary>
        /// <returns>true if envs file was found</returns>
        public static bool LoadEnvsFileAndSetEnvironmentVariables()
        {
            if (ContainerFileSystemHelper.ContainerEnvsFileExists())
            {
                foreach (var keyValuePair in ContainerFileSystemHelper.LoadEnvsFileKeyValuePairs())
                {
                    // HOME, PWD, _ and PATH are never overwritten from the file. A blank value is
                    // passed as null, which removes that variable from the environment.
                    if (keyValuePair.Key is not "HOME" and not "PWD" and not "_" and not "PATH")
                        Environment.SetEnvironmentVariable(keyValuePair.Key, string.IsNullOrWhiteSpace(keyValuePair.Value) ? null : TrimValue(keyValuePair.Value));
                }

                return true;
            }
            else
            {
                System.Console.WriteLine("Did not find a environment file with path '" + _envsFilePath + "'");


                return false;
            }

        }

        /// <summary>
        /// Trims whitespace, then strips any run of quotes at both ends when the value starts and
        /// ends with one. For example, "  'abc'  " gives abc, while 'abc keeps its quote.
        /// </summary>
        private static string TrimValue(string value)
        {
            value = value.Trim();
            if (value.StartsWith('\'') && value.EndsWith('\''))
            {
                value = value.Trim('\'');
            }
            return value.Trim();
        }

    }

}
