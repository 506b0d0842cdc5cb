/*
 * Carries a batch of room and endpoint rows to import, with flags for updating existing entries
 * and for testing connectivity. Each ImportRow can be built empty for deserialization, or from one
 * delimited line split into cells along with the header cells. The header names choose which
 * property each cell fills. Text cells are copied as they are, while flag and number cells go
 * through BoolParse and IntParse. The optional proxy is kept separate from the rows and applies to
 * the video system check.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace DorviLia.Config.Library.Models
{
    public class RoomEndpointImportPayload
    {
        public List<ImportRow> Rows { get; set; }

        public bool UpdateExisting { get; set; }

        public bool TestConnectivity { get; set; }

        /// <summary>
        /// Proxy settings for video system connection check
        /// </summary>
        public ProxyServerDetails VideoSystemCheckProxy { get; set; }

        /// <summary>
        /// One imported row. Each string property is limited to 2048 characters, and the booleans
        /// and EndpointType default to false and 0.
        /// </summary>
        public class ImportRow
        {
            [StringLength(2048)]
            public string ExchangeName { get; set; }
            [StringLength(2048)]
            public string ExchangeAlias { get; set; }
            [StringLength(2048)]
            public string SystemIPAddress { get; set; }
            [StringLength(2048)]
            public string SystemUsername { get; set; }
            [StringLength(2048)]
            public string SystemPassword { get; set; }
            [StringLength(2048)]
            public string SerialNumber { get; set; }
            [StringLength(2048)]
            public string DialOutURI { get; set; }
            [StringLength(2048)]
            public string Protocol { get; set; }
            [StringLength(2048)]
            public string Location { get; set; }
            public bool https { get; set; }
            /// <summary>
            /// The value depends on how the row was built. If the column is absent it stays 0, an
            /// empty cell gives -1, a non-numeric cell gives 0, and " 3 " gives 3.
            /// </summary>
            public int EndpointType { get; set; }
            public bool obtp { get; set; }
            public bool polycom { get; set; }
            public bool isRecordingResourcesAccount { get; set; }
            public bool isOneTimeVMRresourcesAccount { get; set; }
            [StringLength(2048)]
            public string EWSEmulationPassword { get; set; }
            public bool isIVRresourcesAccount { get; set; }
            [StringLength(2048)]
            public string SoftwareType { get; set; }
            public bool ExchangeTestedOK { get; set; }
            public bool lastConnectionState { get; set; }
            [StringLength(2048)]
            public string ErrorMessageSentToAdmin { get; set; }
            [StringLength(2048)]
            public string DemoSettings { get; set; }
            [StringLength(2048)]
            public string vmrPoolId { get; set; }

            public ImportRow()
            {

            }

            /// <summary>
            /// Pairs each cell with the header at the same index. If a header repeats, the later
            /// cell wins. Properties with no matching column keep their defaults.
            /// </summary>
            public ImportRow(string[] data, string[] header)
            {
                for (int i = 0; i < data.Length; i++)
                {
                    // Cells beyond the last header are dropped. For example, five cells with three
                    // headers fill at most three properties.
                    if (i >= header.Length)
                    {
                        break;
                    }

                    var d = data[i];

                    // Header names are matched case-sensitively and exactly, so "exchangename" or
                    // " ExchangeName" is ignored without any error.
                    switch (header[i])
                    {
                        case "ExchangeName":
                            ExchangeName = d;
                            break;
                        case "ExchangeAlias":
                            ExchangeAlias = d;
                            break;
                        case "SystemIPAddress":
                            SystemIPAddress = d;
                            break;
                        case "SystemUsername":
                            SystemUsername = d;
                            break;
                        case "SystemPassword":
                            SystemPassword = d;
                            break;
                        case "SerialNumber":
                            SerialNumber = d;
                            break;
                        case "DialOutURI":
                            DialOutURI = d;
                            break;
                        case "Protocol":
                            Protocol = d;
                            break;
                        case "Location":
                            Location = d;
                            break;
                        case "https":
                            https = BoolParse(d);
                            break;
                        case "EndpointType":
                            EndpointType = IntParse(d);
                            break;
                        case "obtp":
                            obtp = BoolParse(d);
                            break;
                        case "polycom":
                            polycom = BoolParse(d);
                            break;
                        case "isRecordingResourcesAccount":
                            isRecordingResourcesAccount = BoolParse(d);
                            break;
                        case "isOneTimeVMRresourcesAccount":
                            isOneTimeVMRresourcesAccount = BoolParse(d);
                            break;
                        case "EWSEmulationPassword":
                            EWSEmulationPassword = d;
                            break;
                        case "isIVRresourcesAccount":
                            isIVRresourcesAccount = BoolParse(d);
                            break;
                        case "SoftwareType":
                            SoftwareType = d;
                            break;
                        case "ExchangeTestedOK":
                            ExchangeTestedOK = BoolParse(d);
                            break;
                        case "lastConnectionState":
                            lastConnectionState = BoolParse(d);
                            break;
                        case "ErrorMessageSentToAdmin":
                            ErrorMessageSentToAdmin = d;
                            break;
                        case "DemoSettings":
                            DemoSettings = d;
                            break;
                        case "vmrPoolId":
                            vmrPoolId = d;
                            break;
                    }
                }
            }

            /// <summary>
            /// Returns -1 for null or empty input and 0 for text that does not parse. A
            /// whitespace-only cell such as "  " is not empty, but it trims to "" and so gives 0.
            /// </summary>
            private int IntParse(string value)
            {
                if (string.IsNullOrEmpty(value))
                {
                    return -1;
                }

                if (int.TryParse(value.Trim(), out int parsed))
                {
                    return parsed;
                }

                return 0;
            }

            /// <summary>
            /// Trims the value and lowercases it, then checks it against five accepted words. "Yes
            /// " and "T" give true, and anything else, including "no" or "2", gives false.
            /// </summary>
            private bool BoolParse(string value)
            {
                return (new string[] { "yes", "y", "true", "t", "1" }).Contains(value.ToLower().Trim());
            }
        }
    }

}
