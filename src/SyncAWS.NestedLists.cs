/*
 * Flattens values from nested JSON lists into one separator-joined string. ListNestedValues swaps
 * the "[n]" placeholder in a path for each index below the count that NumberOfElementsInNestedList
 * reports, and does the same for an inner "[m]" placeholder. It reads each concrete path with
 * SelectToken on a freshly parsed copy of the resource. Errors in either method are logged and
 * turn into a null string or a zero count.
 */
using System;
using System.Configuration.Install;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using System.Diagnostics;
using System.Net.Http;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using System.IO.Compression;
using System.Net.Sockets;
using Newtonsoft.Json;
using System.Dynamic;
using Jsonata.Net.Native;
using Amazon;
using Amazon.Athena.Model;
using Amazon.Athena;

namespace SyncAWS.Core
{
      internal partial class SyncAWS
    {

        /// <summary>
        /// For example, with path ".Tags[n].Value", two tags and separator ",", the paths
        /// "$.Tags[0].Value" and "$.Tags[1].Value" are read and give "a,b".
        /// </summary>
        private string ListNestedValues(dynamic resource, string path, string listSeparator, int positionInTable)
        {
            string r = null;
            int nPosition = path.IndexOf("[n]");
            // The count is taken from the part of the path before "[n]", so a path starting with
            // "[n]" counts the top-level elements.
            int n = NumberOfElementsInNestedList(resource, path, positionInTable, nPosition); 

            string line = "";

            try
            {
                for (int i = 0; i < n; i++)
                {
                    String partpath = path.Replace("[n]", "[" + i.ToString() + "]");

                    // Identifying arrays within the n array
                    if (partpath.Contains("[m]"))
                    {
                        int mPosition = partpath.IndexOf("[m]");

                        // The inner count is taken per outer index, so inner lists of different
                        // lengths are each walked fully.
                        int k = NumberOfElementsInNestedList(resource, partpath.Substring(0, mPosition), positionInTable, mPosition);

                        for (int t = 0; t < k; t++)
                        {
                            string itemPath = partpath.Replace("[m]", "[" + t.ToString() + "]");

                            // The separator is added only once the line is non-empty, so an empty
                            // first value adds no leading separator.
                            if (!line.Equals(""))
                                line += listSeparator;

                            dynamic obj = JsonConvert.DeserializeObject(resource.ToString());
                            line += obj.SelectToken("$" + itemPath);
                        }
                    } 
                    else
                    {
                        if (!line.Equals(""))
                            line += listSeparator;

                        dynamic obj = JsonConvert.DeserializeObject(resource.ToString());
                        line += obj.SelectToken("$" + partpath);
                    }
                        
                }

                // An empty outer list returns null, not an empty string.
                if (n > 0)
                    r = line;

            }
            catch (Exception e)
            {
                this.cm.logger.Log("ERROR",
                     "Exception-ListNestedValues: " + e.Message + " | " + e.StackTrace +
                        " [ " + e.GetType().ToString() + "]", 0);
            }

            return r;
        }

        private int NumberOfElementsInNestedList(dynamic resource, string path, int positionInTable, int nPosition)
        {

            try
            {
                int r = 0;
                string nextPath = null;

                // A position above zero means a prefix exists to select and count; otherwise the
                // whole parsed resource is counted.
                if (nPosition > 0)
                {
                    nextPath = path.Substring(0, nPosition);
                    r = resource.SelectToken("$" + nextPath).Count;
                } else
                {                   
                    nextPath = path.Substring(4);                    
                    r = JsonConvert.DeserializeObject(resource.ToString()).Count;

                } 

                    return r;
            }
            catch (Exception e)
            {
                this.cm.logger.Log("DEBUG", "EvaluateProperty-exception: " + e, 0);
            }

            return 0; 

        }

    }
}
