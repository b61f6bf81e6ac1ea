/*
 * Turns an Athena query result into Element objects and sends each one either to numbered CSV
 * files or to a RabbitMQ queue, depending on the operation mode. Up to three JSONata expressions
 * from the sync configuration pick the records, and with none set the raw result rows are used. A
 * document that becomes a null Element is logged and skipped. Any exception ends the run, and
 * items already written or published stay sent.
 */
using Amazon.Athena.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SyncAWS.Model;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace SyncAWS.Core
{
    internal partial class SyncAWS
    {
        private void ProcessAndSendElements(GetQueryResultsResponse awsResponse, SyncConfiguration modelSyncConfig)
        {
            cm.logger.Log("DEBUG", "start ProcessAndSendElement", 0);
            try
            {
                int elementsSent = 0;
                int linesInFile = 0;
                int fileNumber = 0;
                dynamic dynobj = null;
                dynamic dynFixedArray = null;
                List<string> columnNames = new List<string>();

                string exp = modelSyncConfig.TagValues["JSONata expression 1"];
                string exp2 = modelSyncConfig.TagValues["JSONata expression 2"];
                string exp3 = modelSyncConfig.TagValues["JSONata expression 3"];
                // Each non-empty expression is applied to the whole response, not to the previous
                // result, so only the last non-empty one (3 over 2 over 1) decides what is sent.
                if (!String.IsNullOrEmpty(exp))
                {
                    dynobj = TransformJsonWithJsonataNative(awsResponse, exp);
                }
                if (!String.IsNullOrEmpty(exp2))
                {
                    dynobj = TransformJsonWithJsonataNative(awsResponse, exp2);
                }
                if (!String.IsNullOrEmpty(exp3))
                {
                    dynobj = TransformJsonWithJsonataNative(awsResponse, exp3);
                }
                if (dynobj != null)
                {
                    // A transform result that is neither an array nor an object, such as a single
                    // value, leaves dynFixedArray null and ends in the "Not found elements" log.
                    if (dynobj.GetType() == typeof(JArray))
                    {
                        dynFixedArray= dynobj;    
                    }
                    else if (dynobj.GetType() == typeof(JObject))
                    {
                        // A single object is wrapped as a one-item array so the loop below handles
                        // both shapes alike.
                        dynFixedArray = new JArray(dynobj);
                    }
                }
                else
                {
                    // The raw rows, after the first one that holds the column names, are iterated
                    // only when all three expressions are empty. If an expression was set but
                    // returned null, nothing is sent.
                    if (dynobj == null &&
                        String.IsNullOrEmpty(exp) &&
                        String.IsNullOrEmpty(exp2) &&
                        String.IsNullOrEmpty(exp3))
                    {
                        dynFixedArray = new JArray(JArray.FromObject(awsResponse.ResultSet.Rows).Skip(1));
                    }
                }

                if (dynFixedArray != null)
                {
                    foreach (dynamic doc in dynFixedArray)
                    {
                        // The same columnNames list is passed for every document.
                        Element element = MakeElement(doc, modelSyncConfig, columnNames);
                        // An empty current file means a new one is due; the first file is number 1.
                        if (linesInFile < 1 && cm.OPERATION_MODE == "CSV")
                        {
                            fileNumber++;
                            string CSVPath = csvm.CSVPath(modelSyncConfig, fileNumber);
                            csvm.MakeFlatFile(CSVPath);
                            bool result = csvm.WriteCSVTitles(element, CSVPath, ";");
                            if (!result)
                            {
                                // If the titles cannot be written, the whole loop stops and no
                                // later document is handled.
                                break;
                            }
                        }
                        if (element != null)
                        {
                            if (cm.OPERATION_MODE == "CSV")
                            {
                                // The path is rebuilt from the unchanged fileNumber, so rows land
                                // in the file whose titles were just written.
                                string CSVPath = csvm.CSVPath(modelSyncConfig, fileNumber);
                                // A failed write is not counted and does not advance linesInFile,
                                // so the same file keeps being used.
                                if (csvm.WriteInFlatFile(element, CSVPath, ";"))
                                {
                                    // elementsSent counts across all files and queue messages.
                                    elementsSent++;
                                    linesInFile++;
                                }
                                // The reset happens after the 2001st successful write, so each
                                // file holds 2001 data lines before fileNumber moves on.
                                if (linesInFile > 2000)
                                {
                                    linesInFile = 0;
                                }
                            }
                            else
                            {
                                // Newtonsoft's default settings shape the JSON that is published
                                // with the integration routing key on the integration channel.
                                String ElementJSON = JsonConvert.SerializeObject(element);
                                rbMQ.Publish(ElementJSON, cm.MQ_INTEGRATION_ROUTING_KEY, rbMQ.publishChannelIntegration);
                                elementsSent++;
                                // Every published item is logged with its full JSON at INFO level.
                                cm.logger.Log("INFO", ("ProcessAndSendElement: " + elementsSent + ".item send to RabbitMQ : " + ElementJSON), 0);
                            }

                        }
                        else
                        {
                            cm.logger.Log("ERROR", "ProcessAndSendElement: Invalid element, it was not sent to Queue", 0);
                        }
                    }
                }
                else
                {
                    cm.logger.Log("INFO", ("ProcessAndSendElement: Not found elements"), 0);
                }
            }
            catch (Exception x)
            {
                // Message, stack trace and exception type go into one ERROR line, and the method
                // returns without rethrowing.
                cm.logger.Log("ERROR", ("ProcessAndSendElement-Exception creating the element: " + x.Message + " | " + x.StackTrace + " [ " + x.GetType().ToString() + "]"), 0);
            }
        }
        
    }
}
