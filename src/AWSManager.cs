/*
 * Builds one Athena client per configured connection by assuming an IAM role through STS, then
 * runs queries on a given client and returns their results. GetConfigAmazonAthenaClients reads
 * cm.CONNECTIONS and stores the clients, keyed like the connections, in cm.ATHENA_CLIENTS.
 * GetAWSResponse starts a query with GetExecutionId, which uses the connection named by idName for
 * the output location. It then hands the execution id to GetAWSAnswer, which polls once per second
 * until the query finishes and collects every result page. Errors are logged through cm.logger and
 * then rethrown or turned into null.
 */
using Amazon;
using Amazon.Athena;
using Amazon.Athena.Model;
using Amazon.Runtime;
using Amazon.SecurityToken;
using Amazon.SecurityToken.Model;
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace SyncAWS.Core
{
    class AWSManager
    {

        /// <summary>
        /// Shared configuration object: the source of CONNECTIONS and the logger, and the place
        /// where the built client dictionary is stored.
        /// </summary>
        private ConfigManager cm;


        public AWSManager(ConfigManager cm)
        {
            this.cm = cm;
        }




        /// <summary>
        /// Retrieves and configures a pool of AmazonAthenaClient
        /// using AssumeRole for secure tenant-level access
        /// 
        /// </summary>

        public void GetConfigAmazonAthenaClients()
        {
            cm.logger.Log("DEBUG", "start GetConfigAmazonAthenaClients", 0);

            try
            {
                var connections = cm.CONNECTIONS;


                // Filled locally and assigned to cm.ATHENA_CLIENTS only after the whole loop
                // succeeds, so a failure on any connection leaves the previous value of
                // ATHENA_CLIENTS untouched.
                Dictionary<string, AmazonAthenaClient> athenaClients = new Dictionary<string, AmazonAthenaClient>();


                foreach (var conn in connections)
                {
                    // Each connection entry must carry all five keys; a missing one throws
                    // KeyNotFoundException, which the catch below logs and rethrows.
                    var accessKey = conn.Value["accessKey"];
                    var secretKey = conn.Value["secretKey"];
                    var region = conn.Value["region"];
                    var roleArn = conn.Value["roleArn"];
                    var externalId = conn.Value["externalId"];


                    // The long-term key pair is used only for this STS call, made in the
                    // connection's own region.
                    var stsClient = new AmazonSecurityTokenServiceClient(new BasicAWSCredentials(accessKey, secretKey), RegionEndpoint.GetBySystemName(region));
                    var assumeRoleRequest = new AssumeRoleRequest
                    {
                        RoleArn = roleArn,
                        RoleSessionName = "sts",
                        DurationSeconds = 3600,
                        ExternalId = externalId
                    };

                    // Call AssumeRole to get temporary credentials
                    Credentials tempCredentials = stsClient.AssumeRole(assumeRoleRequest).Credentials;


                    // These are fixed session credentials, valid for the 3600 seconds requested
                    // above, and this client keeps using them as given.
                    var tempCreds = new SessionAWSCredentials(
                        tempCredentials.AccessKeyId,
                        tempCredentials.SecretAccessKey,
                        tempCredentials.SessionToken
                    );

                    var targetRegion = RegionEndpoint.GetBySystemName(region);
                    var athenaClient = new AmazonAthenaClient(tempCreds, targetRegion);

                    // Keyed by the connection name so that GetExecutionId can later find the same
                    // connection entry through idName.
                    athenaClients.Add(conn.Key, athenaClient);
                }

                cm.logger.Log("DEBUG", "GetConfigAmazonAthenaClients return succesfully", 0);
                cm.ATHENA_CLIENTS = athenaClients;
            }
            catch (Exception e)
            {
                cm.logger.Log("ERROR", $"ConfigAmazonAthenaClient: {e.Message} | {e.StackTrace} [ {e.GetType().ToString()}]", 0);
                // The original message and stack trace survive only in the log line above; callers
                // receive an Exception with no message.
                throw new Exception();
            }
        }


        private string GetExecutionId(AmazonAthenaClient athenaClient, string query, string idName)
        {
            cm.logger.Log("DEBUG", "start GetExecutionId", 0);

            try
            {
                // idName must be a key of CONNECTIONS; its bucketS3 value becomes the location
                // where Athena writes the result files.
                var connection = cm.CONNECTIONS[idName];
               

                var request = new StartQueryExecutionRequest
                {
                    QueryString = query,
                    QueryExecutionContext = new QueryExecutionContext
                    {
                        Database = "ars_glue_cat_db_prod"
                    },
                    ResultConfiguration = new ResultConfiguration
                    {
                        OutputLocation = connection["bucketS3"]
                    }
                };
                // Returns as soon as Athena accepts the query; the query keeps running on the
                // service side and is tracked by this id.
                return athenaClient.StartQueryExecution(request).QueryExecutionId;

            }
            catch (System.Net.Http.HttpRequestException ex)
            {
                // An HTTP request failure gives a null id instead of an exception.
                cm.logger.Log("ERROR", $"GetExecutionId: status code BadRequest: {ex}", 0);
                return null;

            }
            catch (Exception e)
            {
                cm.logger.Log("ERROR", $"GetExecutionId: {e.Message} | {e.StackTrace} [ {e.GetType().ToString()}]", 0);
                throw e;
            }

        }

        private Amazon.Athena.Model.GetQueryResultsResponse GetAWSAnswer(string queryExecutionId, AmazonAthenaClient athenaClient)
        {
            cm.logger.Log("DEBUG", "start GetAWSAnswer", 0);

            try
            {
                
                var checkRequest = new GetQueryExecutionRequest { QueryExecutionId = queryExecutionId };
                GetQueryExecutionResponse checkResponse = null;
                // Starting at QUEUED makes the loop below run at least once, so checkResponse is
                // set before it is read after the loop.
                QueryExecutionState state = QueryExecutionState.QUEUED; 


                // Loop while request is QUEUED OR RUNNING
                while (state == QueryExecutionState.QUEUED || state == QueryExecutionState.RUNNING)
                {
                 
                    checkResponse = athenaClient.GetQueryExecution(checkRequest);
                    state = checkResponse.QueryExecution.Status.State;

                    // Log the current state
                    cm.logger.Log("DEBUG", $"El estado de la consulta {queryExecutionId} es: {state}",0);

                    // Break and check final status if the query is terminal
                    if (state == QueryExecutionState.FAILED || state == QueryExecutionState.CANCELLED)
                    {
                        break;
                    }

                   
                    // There is no upper limit on polling; the wait lasts as long as Athena reports
                    // QUEUED or RUNNING.
                    System.Threading.Thread.Sleep(TimeSpan.FromSeconds(1));
                }


                // Any other final state, such as FAILED or CANCELLED, goes to the else branch and
                // becomes an exception.
                if (state == QueryExecutionState.SUCCEEDED)
                {
                    // Get the results
                    var resultsRequest = new GetQueryResultsRequest
                    {
                        QueryExecutionId = queryExecutionId
                    };

                    // Athena returns the rows a page at a time; the rows of each following page
                    // are added to the first page's.
                    var results = athenaClient.GetQueryResults(resultsRequest);
                    // For example, 2500 result rows returned 1000 per page take three calls;
                    // results ends with all 2500 rows, while its own NextToken is still the first
                    // page's token.
                    var page = results;
                    while (page.NextToken != null)
                    {
                        resultsRequest.NextToken = page.NextToken;
                        page = athenaClient.GetQueryResults(resultsRequest);
                        results.ResultSet.Rows.AddRange(page.ResultSet.Rows);
                    }
                    return results;
                }
                else
                {
                    // Handle failure/cancellation
           
                    string reason = checkResponse.QueryExecution.Status.StateChangeReason;
                    cm.logger.Log("ERROR", $"La consulta falló. Motivo de Athena: {reason}",0);
                    throw new Exception($"La consulta de Athena falló. Motivo: {reason}");
                }
            }
            catch (Exception e)
            {
                cm.logger.Log("ERROR", $"GetAWSAnswer: {e.Message} | {e.StackTrace}",0);
                // The bare throw keeps the original stack trace for the caller.
                throw;
            }
        }

        public Amazon.Athena.Model.GetQueryResultsResponse GetAWSResponse(string query, string idName,AmazonAthenaClient athenaClient)
        {
            cm.logger.Log("DEBUG", "start GetAWSResponse", 0);

            try
            {
                var queryExecutionId = GetExecutionId(athenaClient, query, idName);
                // Blocks until the query reaches a final state, and throws if that state is not
                // SUCCEEDED.
                var resultOfGetAWSAnswer = GetAWSAnswer(queryExecutionId, athenaClient);
                // The status enum is compared by its name, so any status other than OK is logged
                // and returns null instead of throwing.
                if (resultOfGetAWSAnswer.HttpStatusCode.ToString() == "OK")
                {
                    cm.logger.Log("INFO", "the request get results successfully", 0);
                    return resultOfGetAWSAnswer;
                }
                cm.logger.Log("ERROR", "GetAWSResponse: NotFound)", 0);
                return null;





            }
            catch (Exception e)
            {
                cm.logger.Log("DEBUG", $"GetAWSResponse General Error : {e.Message} | {e.StackTrace} [ {e.GetType().ToString()}]", 0);
                throw e;
            }
        }
    }
}
