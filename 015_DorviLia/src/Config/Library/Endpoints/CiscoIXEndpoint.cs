/*
 * Asks a Cisco endpoint for its software version with a SOAP getVersion call to the calendar
 * service on port 8081. The single static method builds the envelope with the credentials in its
 * header and posts it synchronously. It then checks the status, loads the reply into an
 * XmlDocument and returns a CiscoSystemInformation holding only the version string. Failures are
 * raised as exceptions whose messages separate authentication problems from other errors.
 */
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Xml;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.Config.Library.Models;
using DorviLia.Core.Library;


namespace DorviLia.Config.Library.Endpoints
{
    public class CiscoIXEndpoint
    {

        public static CiscoSystemInformation GetSystemInformation(string endpointAddress,
                                                                string endpointUsername,
                                                                string endpointPassword,
                                                                WebProxy proxy,
                                                                ILogger logger)
        {
            string serviceUrlCiscoIX11Tc = endpointAddress + ":8081" + "/cgi-bin/tbcss/CalendarService";

            var xmlDoc = new XmlDocument();       // Create an XML document object.
            xmlDoc.XmlResolver = null; // Avoid External Entity vuln https://cwe.mitre.org/data/definitions/611.html n.b. windows doesn't use this in the way it is used in linux
            // SecurityElement.Escape turns characters such as &, < and quotes in the username and
            // password into entities, so they cannot break the envelope's XML.
            string soapString = @"<?xml version=""1.0"" encoding=""utf-8""?><soap:Envelope xmlns:soap=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema""><soap:Header><Authentication xmlns=""http://calendarservice.soap.cdm.ts.cisco.com""><userName>" + SecurityElement.Escape(endpointUsername) + "</userName><passWord>" + SecurityElement.Escape(endpointPassword) + "</passWord></Authentication></soap:Header><soap:Body><getVersion xmlns=\"http://calendarservice.soap.cdm.ts.cisco.com\"></getVersion></soap:Body></soap:Envelope>";

            HttpWebRequest endpointRequest = (HttpWebRequest)WebRequest.Create(serviceUrlCiscoIX11Tc);
            endpointRequest.ContentType = "text/xml; charset=utf-8";
            endpointRequest.Method = "POST";
            endpointRequest.Headers.Add("SOAPAction", "\"getVersion\"");
            endpointRequest.Timeout = 7000;
            if (proxy != null)
            {
                endpointRequest.Proxy = proxy;
            }
            // Credentials are also attached at the HTTP level, in addition to the SOAP header.
            endpointRequest.Credentials = new NetworkCredential(endpointUsername, endpointPassword);

            // The body must be written and the request stream closed before GetResponse is called.
            StreamWriter dataStream = new StreamWriter(endpointRequest.GetRequestStream(), Encoding.UTF8);
            dataStream.Write(soapString);
            dataStream.Flush();
            dataStream.Close();

            // get and store the response
            HttpWebResponse webResponse = (HttpWebResponse)endpointRequest.GetResponse();

            // A non-OK status that reaches here becomes an exception, with the message
            // "Unauthorized 401" for a 401 and "Unknown Response" for anything else.
            if (webResponse.StatusCode == HttpStatusCode.OK)
            {
                logger.JalviviaInformation($"GetSoftwareType_IX webrequest response OK {webResponse.StatusCode}");
            }
            else
            {
                if (webResponse.StatusCode == HttpStatusCode.Unauthorized)
                {
                    logger.JalviviaInformation($"GetSoftwareType_IX webrequest response Unauthorized {webResponse.StatusCode}");
                    throw new Exception("Unauthorized 401");
                }
                else
                {
                    logger.JalviviaInformation($"GetSoftwareType_IX webrequest response unknown {webResponse.StatusCode}");
                    throw new Exception("Unknown Response");
                }
            }
            Stream responseStream = webResponse.GetResponseStream();

            // Load XML
            xmlDoc.Load(responseStream);

            var softwareVersion = string.Empty;
            // The version is the first element named versionString anywhere in the reply. If none
            // exists, the lookup gives null and reading InnerText throws, which lands in the catch
            // below.
            try
            {
                // Get version of software
                softwareVersion = xmlDoc.GetElementsByTagName("versionString")[0].InnerText;
            }
            catch (Exception e)
            {
                logger.JalviviaError("XML Parsing error: " + e.Message + "\n-----\n" + xmlDoc.InnerXml);

                logger.JalviviaInformation("GetSoftwareType_IX webrequest succeeded, but parsing of response failed.");
                // A reply containing "Authentication Failure" raises the same "Unauthorized 401"
                // message as the 401 status path, so callers can treat both with one message
                // check.
                if (xmlDoc.InnerXml.Contains("Authentication Failure"))
                {
                    throw new Exception("Unauthorized 401");
                }
                else
                {
                    throw new Exception("XML Parsing error");
                }
            }
            finally
            {
                // The response stream is closed whether parsing succeeds or throws.
                responseStream.Close();
            }

            // Only SoftwareVersion is set; every other property keeps its default.
            return new CiscoSystemInformation
            {
                SoftwareVersion = softwareVersion
            };
        }
    }
}
