/*
 * Requests Athena sync parameters over RabbitMQ and consumes the replies. The outbound request is
 * sent only when the machine is licensed. The consumer handler dispatches on MessageType: it
 * either runs an element's Athena query and sends back its elements, relations and a last-read
 * timestamp, or passes the parameters to the log puller. Before each query, the Athena clients are
 * rebuilt if an hour has passed. Their dictionary and session start time live on the shared
 * ConfigManager.
 */
using RabbitMQ.Client;
using SyncAWS.Model;
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Jsonata.Net.Native;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Dynamic;
using Newtonsoft.Json;
using SyncAWS.Core;
using Amazon.Runtime;
using RabbitMQ.Client.Impl;
using static SyncAWS.Model.PortReading;
using System.Security.Cryptography;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using Amazon.Athena;
using Amazon.Athena.Model;

namespace SyncAWS.Core
{
    partial class SyncAWS
    {
        /// <summary>
        /// Collaborators supplied by the constructor. cm also carries shared mutable state, namely
        /// ATHENA_CLIENTS and ATHENA_CLIENTS_TIME_START, which ResetAthenaClientsTokens reads and
        /// overwrites.
        /// </summary>
        private readonly ConfigManager cm;
        private AWSManager awsm;
        private RabbitManager rbMQ;
        private CSVManager csvm;
        private LogPuller lp;
        public SyncAWS(ConfigManager cm, RabbitManager rbMQ, AWSManager awsm, CSVManager csvm, LogPuller lp)
        {
            this.cm = cm;
            this.awsm = awsm;
            this.rbMQ = rbMQ;
            this.csvm = csvm;
            this.lp = lp;
        }

        /// <summary>
        /// Asks for every element whose "Is active" tag equals "True" with stereotype "AWS Athena
        /// Query". Without a license it only logs an error and nothing is published.
        /// </summary>
        public void GetElementsToSync()
        {
            cm.logger.Log("DEBUG", "start GetElementsToSync", 0);

            if (cm.LICENSED)
            {
                SyncParameters modelSQLParameter = MakeSyncParameterModel("Is active", "True", "AWS Athena Query");
                SendToRabbitSyncParameter(modelSQLParameter);
                cm.logger.Log("INFO", $"sqlParameter with stereotype: {modelSQLParameter.Stereotype} was sent to Rabbit", 0);
            }
            else
            {
                cm.logger.Log("ERROR", "This computer is not licensed Please get a valid license at https://licenses.vendor.example", 0);
            }
        }

        /// <summary>
        /// Both port rules take "AWS Athena Column" sources, mapping them once to Attribute targets
        /// and once to Tag Value targets. QueueName is the same configured queue that
        /// ReaderSyncConfiguration consumes from.
        /// </summary>
        private SyncParameters MakeSyncParameterModel(string tagName, string tagValue, string stereotype)
        {
            cm.logger.Log("DEBUG", "start MakeSyncParameterModel", 0);

            SyncParameters.PortRule elementToAttribute = new SyncParameters.PortRule()
            {
                StereotypeSource = "AWS Athena Column",
                StereotypeTarget = "Attribute"
            };
            SyncParameters.PortRule elementToTagValue = new SyncParameters.PortRule()
            {
                StereotypeSource = "AWS Athena Column",
                StereotypeTarget = "Tag Value"
            };
            return new SyncParameters()
            {
                TagName = tagName,
                TagValue = tagValue,
                Stereotype = stereotype,
                PortRules = new List<SyncParameters.PortRule>() { elementToAttribute, elementToTagValue },
                RoutingKey = cm.MQ_SYNCAWS_ROUTING_KEY,
                MessageType = Message.Mode.GET_PARAMETERS,
                QueueName = cm.MQ_SYNCAWS_QUEUE_NAME,
                ProductName = cm.PRODUCT_NAME
            };
        }

        /// <summary>
        /// The handler is attached before BasicConsume starts delivery. With autoAck true, each
        /// message is acknowledged on delivery, so a message whose processing throws is not
        /// redelivered.
        /// </summary>
        public void ReaderSyncConfiguration()
        {
            // Read Rabbit
            rbMQ.consumerSyncAWS.Received += (model, msj) =>
            {
                cm.logger.Log("INFO", "ReaderSyncConfiguration - Rabbit Received", 0);

                byte[] body = msj.Body.ToArray();
                string json = System.Text.Encoding.UTF8.GetString(body);

                // The timestamp is truncated to the hour and taken on receipt, before the query
                // runs. For example, 14:37:52 becomes 14:00:00, formatted with the configured
                // format.
                DateTime todayDateTime = DateTime.Now;
                DateTime todayDateTimeWithMinSec = new DateTime(todayDateTime.Year, todayDateTime.Month, todayDateTime.Day, todayDateTime.Hour, 0, 0);
                string newDateFormat = todayDateTimeWithMinSec.ToString(cm.DEFAULT_TIMESTAMP_FORMAT);

                try
                {
                    // Dispatch is a substring test on the raw JSON text before any
                    // deserialization, so it matches only the exact form without whitespace around
                    // the colon. Messages matching neither branch are ignored.
                    if (json.Contains("\"MessageType\":1"))
                    {
                        SyncConfiguration modelSyncConfig = JsonConvert.DeserializeObject<SyncConfiguration>(json);
                        cm.logger.Log("INFO", $"ReaderSyncConfiguration -Processing for element with Stereotype: {modelSyncConfig.Stereotype} and guid: {modelSyncConfig.Guid}", 0);

                        // Both validators are evaluated before the combined check, so both run
                        // even when the first fails.
                        bool validTags = TagsParentValidator(modelSyncConfig);
                        bool validConnections = HierarchyValidator(modelSyncConfig.AttributeConnections, modelSyncConfig.TagValueConnections);

                        if (validTags && validConnections)
                        {
                            string queryString = modelSyncConfig.TagValues["Athena Query"];
                            string identityName = modelSyncConfig.TagValues["Identity name"];
                            // Validate User Last read result
                            if (TimeValidator(modelSyncConfig))
                            {
                                //Update Session Token
                                ResetAthenaClientsTokens();
                                // Read after the refresh so the client comes from the newly
                                // rebuilt dictionary. identityName, taken from the element's tag,
                                // selects which client is used.
                                AmazonAthenaClient client = cm.ATHENA_CLIENTS[identityName];

                                GetQueryResultsResponse athenaResponse = awsm.GetAWSResponse(queryString, identityName, client);

                                // On a null response nothing is sent for this element, including
                                // no last-read update.
                                if (athenaResponse != null)
                                {
                                    ProcessAndSendElements(athenaResponse, modelSyncConfig);

                                    ProcessAndSendRelations(athenaResponse, modelSyncConfig);

                                    // Sent only after elements and relations, so the recorded read
                                    // time follows the data it covers.
                                    SendLastReadToRabbit(modelSyncConfig, newDateFormat);
                                }
                            }
                        }
                    }
                    else if (json.Contains("\"MessageType\":2"))
                    {
                        var modelSyncParam = JsonConvert.DeserializeObject<SyncParameters>(json);
                        lp.LogPullerModuleMain(modelSyncParam);
                    }
                }
                catch (JsonSerializationException ex)
                {
                    cm.logger.Log("ERROR", $"ReaderSyncConfiguration: Incorrect Object Type: {ex}", 0);
                }
                catch (Exception e)
                {
                    cm.logger.Log("ERROR", $"ReaderSyncConfiguration-Exception: {e}", 0);
                }
            };
            rbMQ.readChannelSyncAWS.BasicConsume(queue: cm.MQ_SYNCAWS_QUEUE_NAME, autoAck: true, consumer: rbMQ.consumerSyncAWS);
        }

        /// <summary>
        /// Rebuilds the clients when the start time is still default(DateTime) or at least one hour
        /// has elapsed. For example, with a start at 09:10, a call at 10:05 (0.92 h) reuses the
        /// clients, while one at 10:10 rebuilds them and resets the start to now.
        /// </summary>
        private void ResetAthenaClientsTokens()
        {
            bool UpdateSession = false;

            if (cm.ATHENA_CLIENTS_TIME_START == new DateTime())
            {
                UpdateSession = true;
                cm.logger.Log("INFO", $"Session Token has been obtained successfully to -> {cm.ATHENA_CLIENTS_TIME_START}", 0);
            }
            else
            {
                var hoursSinceStart = DateTime.Now.Subtract(cm.ATHENA_CLIENTS_TIME_START).TotalHours;
                if (hoursSinceStart >= 1)
                {
                    UpdateSession = true;
                }
            }

            if (UpdateSession)
            {
                awsm.GetConfigAmazonAthenaClients();
                cm.ATHENA_CLIENTS_TIME_START = DateTime.Now;
                cm.logger.Log("INFO", $"Session Token has been reset to {cm.ATHENA_CLIENTS_TIME_START}", 0);
            }
        }

        /// <summary>
        /// Publishes the execution-time update and logs the element's stereotype and guid.
        /// </summary>
        private void SendLastReadToRabbit(SyncConfiguration modelSyncConfig, string newDateFormat)
        {
            SyncParameters modelSyncParam = SetLastReadAt(modelSyncConfig, newDateFormat);
            SendToRabbitSyncParameter(modelSyncParam);
            cm.logger.Log("INFO", $"ReaderSyncConfiguration. AWS resource element with Stereotype: {modelSyncConfig.Stereotype} and guid: {modelSyncConfig.Guid}" +
                $"was synced at {modelSyncParam}", 0);
        }
        
        /// <summary>
        /// Only ObjectID, the "Last read at" tag and SET_EXECUTION_TIME are set. Unlike
        /// MakeSyncParameterModel, no routing key, queue or port rules are filled in.
        /// </summary>
        private SyncParameters SetLastReadAt(SyncConfiguration modelSyncConfig, string newDateFormat)
        {
            //Parameters to set last time sync
            return new SyncParameters()
            {
                ObjectID = modelSyncConfig.ObjectID,
                TagName = "Last read at",
                TagValue = newDateFormat,
                MessageType = Message.Mode.SET_EXECUTION_TIME
            };
        }
    }
}
