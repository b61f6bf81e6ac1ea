/*
 * Turns an Athena query result into relation messages published to RabbitMQ.
 * ProcessAndSendRelations runs the result through a JSONata prefilter. It then either flattens
 * that output by a configured key name or serializes it as is, and runs a JSONata postfilter over
 * the resulting JSON. The final output is normalized to a JArray and each element is published as
 * its own message on the traceability routing key. When a step yields null, the method logs that
 * no relations were found; exceptions are logged and not rethrown.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Jsonata.Net.Native;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using Amazon;
using Amazon.Athena;
using Amazon.Athena.Model;
using Amazon.Runtime;
using Amazon.Runtime.CredentialManagement;
using Amazon.SecurityToken;
using Amazon.Util;
using Amazon.SecurityToken.Model;

namespace SyncAWS.Core
{
    internal partial class SyncAWS
    {
        /// <summary>
        /// Reads four settings from modelSyncConfig.TagValues. Only an output that is a JArray or a
        /// JObject leads to any message being published.
        /// </summary>
        private void ProcessAndSendRelations(GetQueryResultsResponse awsResponse, Model.SyncConfiguration modelSyncConfig)
        {
            cm.logger.Log("DEBUG", "start ProcessAndSendRelations", (int)logEntry.source.lineNumberVisible);
            try
            {
                // Counts published elements, so the log numbering starts at 1 for the first
                // message.
                int totalRelations=0;
                dynamic modelSyncOutputJObject=null;
                dynamic JArrayModelSyncOutput=null;
                string modelSyncOutputJson="";
                string dataAsJson=modelSyncConfig.TagValues["Data as json string"];
                string jsonataStringPostFilter=modelSyncConfig.TagValues["JSONata postfilter"];
                string jsonataStringPreFilter=modelSyncConfig.TagValues["JSONata prefilter"];
                string keyNameAsJson=modelSyncConfig.TagValues["Key name as json string"];
                // With an empty prefilter the whole transformation is skipped, the output stays
                // null and the method only logs that no relations were found.
                if(!String.IsNullOrEmpty(jsonataStringPreFilter))//the prefilter is mandatory
                {
                    modelSyncOutputJObject=TransformJsonWithJsonataNative(awsResponse, jsonataStringPreFilter);
                    if(modelSyncOutputJObject != null)
                    {
                        // Only the exact string "True" selects the flattening path; any other
                        // value, including "true", serializes the prefilter output unchanged.
                        if(dataAsJson=="True")
                        {
                            if(!String.IsNullOrEmpty(keyNameAsJson))//the keyName is mandatory
                            {
                                modelSyncOutputJson = FlattenJsonRelations(modelSyncOutputJObject, keyNameAsJson);
                            }else
                            {
                                cm.logger.Log("ERROR", "ProcessAndSendRelations: The attribute 'Key name as json string' is empty, please check and fill the attribute in the AWS json array to sync", (int)logEntry.source.lineNumberVisible);
                                modelSyncOutputJObject=null;
                            }
                        }else
                        {
                            // The postfilter is applied to this JSON text, not to the prefilter
                            // object, so both paths feed it a string.
                            modelSyncOutputJson=JsonConvert.SerializeObject(modelSyncOutputJObject);
                        }
                        
                        // An empty key name leaves this string empty and the output null, so
                        // nothing is transformed or published.
                        if(!String.IsNullOrEmpty(modelSyncOutputJson))//set the new modelSyncOutputJson with the data after apply the detail transformation
                        {
                            // A missing postfilter discards the prefilter result rather than
                            // publishing it unfiltered.
                            if(!String.IsNullOrEmpty(jsonataStringPostFilter))
                            {
                                modelSyncOutputJObject=TransformJsonWithJsonataNative(modelSyncOutputJson, jsonataStringPostFilter);
                            }else
                            {
                                cm.logger.Log("ERROR", "ProcessAndSendRelations: The attribute 'JSONata postfilter' is empty, please check and fill the attribute to sync", (int)logEntry.source.lineNumberVisible);
                                modelSyncOutputJObject=null;
                            }
                        }
                        
                    }else
                    {
                        cm.logger.Log("ERROR", "ProcessAndSendRelations: The JSONata prefilter transformation was not successful, please check and correct the JSONata expression", (int)logEntry.source.lineNumberVisible);
                    }
                }

                // A result that is neither a JArray nor a JObject, such as a scalar, leaves
                // JArrayModelSyncOutput null and is reported as no relations.
                if (modelSyncOutputJObject != null)
                {
                    if(modelSyncOutputJObject.GetType()==typeof(JArray))
                    {
                        JArrayModelSyncOutput=modelSyncOutputJObject;
                    }else if (modelSyncOutputJObject.GetType() == typeof(JObject))//if the data has a single fragment
                    {
                        // Wraps a single object so the loop below handles it the same way; for
                        // example {"a":1} becomes [{"a":1}] and yields one message.
                        JArrayModelSyncOutput=new JArray(modelSyncOutputJObject);
                    }
                }
                
                if(JArrayModelSyncOutput!=null)
                {
                    foreach(var arrayElement in JArrayModelSyncOutput)
                    {
                        // Through dynamic access, a JObject returns null for an absent property,
                        // so elements without TagValuesConnector are published as they are.
                        if((arrayElement.TagValuesConnector!=null))
                        {
                            JArray jsonArray=GetTagValuesConnector(arrayElement.TagValuesConnector);//normalize the TagValuesConnector to a JArray
                            // The normalized array replaces the original value in the element
                            // itself, so the serialized message carries the JArray form.
                            arrayElement.TagValuesConnector=jsonArray;//update the element on arrayElement.TagValuesConnector
                        }
                        modelSyncOutputJson=JsonConvert.SerializeObject(arrayElement);
                        // Each element is a separate message; if publishing fails partway, the
                        // elements already sent stay sent and the exception handler below ends the
                        // loop.
                        rbMQ.Publish(modelSyncOutputJson, cm.MQ_TRACEABILITY_ROUTING_KEY, rbMQ.publishChannelTama);
                        totalRelations++;
                        cm.logger.Log("INFO", "ProcessAndSendRelations: " + totalRelations.ToString() + ".relations send : " + modelSyncOutputJson, (int)logEntry.source.lineNumberVisible);
                    }
                }else
                {
                    cm.logger.Log("INFO", "ProcessAndSendRelations: Not found relations", (int)logEntry.source.lineNumberVisible);
                }
            }
            catch(Exception ex)
            {
                // Message, stack trace and exception type are combined into one log entry, and the
                // method returns normally.
                cm.logger.Log("ERROR", "ProcessAndSendRelations-Exception creating the element: " + ex.Message + " | " + ex.StackTrace + " [ "+ex.GetType().ToString() + "]", (int)logEntry.source.lineNumberVisible);
            }
        }
    }
}
