/*
 * Loads and saves the list of network interface configurations as JSON in one file under the
 * configuration folder. An in-memory override for tests bypasses the disk on reads. The file path
 * is fixed when the type initializes.
 */
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library.Models;
using DorviLia.Appliance.Core.Library.Network;
using DorviLia.Core.Library.Log;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;

namespace DorviLia.Appliance.Core.Library.Network
{
    public static class NetworkinterfacesconfigFilehandler
    {
        static string _filelocation = FilepathsHelper.Get_configfolder_DORVILIA();
        const string _filename = "networkinterfaces.conf";
        static string _filenameWithPath = System.IO.Path.Combine(_filelocation, _filename);
        //Useful for tests
        static List<NetworkinterfaceConfig>? _networkinterfaceConfigs = null;


        //Useful for tests
        public static void SetOverride(List<NetworkinterfaceConfig> networkinterfaceConfigs)
        {
            // Once set, ReadFromDisk returns this same list and never touches the disk, while
            // WriteToDisk still writes the file.
            _networkinterfaceConfigs = networkinterfaceConfigs;
        }

        /// <summary>
        /// Returns the override when set. Otherwise it ensures the folder exists and deserializes
        /// the file, or returns an empty list when the file is missing.
        /// </summary>
        public static List<NetworkinterfaceConfig> ReadFromDisk()
        {
            if (_networkinterfaceConfigs != null)
            {
                return _networkinterfaceConfigs;
            }

            if (Directory.Exists(_filelocation) == false)
            {
                try
                {
                    // A permission error here is only logged, and the file check below then runs
                    // against the missing folder.
                    System.IO.Directory.CreateDirectory(_filelocation);
                }
                catch (UnauthorizedAccessException ex)
                {
                    System.Console.WriteLine(ex.Message ?? "");
                }

            }

            if (System.IO.File.Exists(_filenameWithPath))
            {
                string content = System.IO.File.ReadAllText(_filenameWithPath);
                try
                {
                    return JsonConvert.DeserializeObject<List<NetworkinterfaceConfig>>(content);
                }
                catch (Exception ex)
                {
                    // Passes the unparsed text to the exception before rethrowing; throw without
                    // an argument keeps the original stack trace.
                    ex.AddData_withUniqueKey("File content that failed to parse", content);
                    throw;
                }

            }
            else
            {
                return new List<NetworkinterfaceConfig>();
            }
        }

        public static void WriteToDisk(List<NetworkinterfaceConfig> interfaces)
        {
            // Unlike ReadFromDisk, a failure to create the folder here propagates to the caller.
            if (Directory.Exists(_filelocation) == false)
            {
                System.IO.Directory.CreateDirectory(_filelocation);
            }

            string? json = null;
            if (interfaces != null)
            {
                json = JsonConvert.SerializeObject(interfaces);
            }
            else
            {
                // A null argument writes an empty JSON array, so a later read returns an empty
                // list rather than null.
                json = JsonConvert.SerializeObject(new List<NetworkinterfaceConfig>());
            }

            // Overwrites the whole file in one call.
            System.IO.File.WriteAllText(_filenameWithPath, json);
        }
    }
}
