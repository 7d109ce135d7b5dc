/*
 * Reads a config file line by line and returns the text inside value="..." on any line that
 * contains both "add key" and "ServiceName". The last matching line wins, and an empty string
 * means no line matched. For example, <add key="ServiceName" value="MySvc"/> yields MySvc.
 */
using System;
using System.IO;

namespace ZalleTor.Support.Actualizer.Services
{
    /// <summary>
    /// Summary description for ServiceAnalyzer.
    /// </summary>
    public class ServiceAnalyzer
    {
        /// <summary>
        /// Find name of windows service.
        /// </summary>
        public static string FindServiceName(string configFileName)
        {
            string result = string.Empty;
            string[] lines = File.ReadAllLines(configFileName);
            foreach (string line in lines)
            {
                if (line.Contains("add key") && line.Contains("ServiceName"))
                {
                    string attrSearch = "value=\"";
                    int pos = line.IndexOf(attrSearch);
                    result = line.Substring(pos + attrSearch.Length);
                    result = result.Substring(0, result.IndexOf("\""));
                }
            }
            return result;
        }
    }
}
