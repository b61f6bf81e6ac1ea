// Stand-in for AWSSDK.Athena's client (not served here). It hands each query, as given, to
// PostgreSQL through Npgsql, in the database that the query's context names, on the server that
// the environment variable ATHENA_PG_CONNECTION names (the local server when unset). A query runs
// to its end when it starts; its rows, or PostgreSQL's error, wait under its execution id, and are
// read back a page of at most 1000 rows at a time.
using System;
using System.Collections.Generic;
using System.Globalization;
using Amazon.Athena.Model;
using Amazon.Runtime;
using Npgsql;

namespace Amazon.Athena
{
    public enum QueryExecutionState
    {
        QUEUED,
        RUNNING,
        SUCCEEDED,
        FAILED,
        CANCELLED
    }

    public class AmazonAthenaClient
    {
        private readonly Dictionary<string, QueryExecution> executions = new Dictionary<string, QueryExecution>();
        private readonly Dictionary<string, ResultSet> results = new Dictionary<string, ResultSet>();

        public AmazonAthenaClient(AWSCredentials credentials, RegionEndpoint region)
        {
        }

        public StartQueryExecutionResponse StartQueryExecution(StartQueryExecutionRequest request)
        {
            string id = Guid.NewGuid().ToString();
            var status = new QueryExecutionStatus { State = QueryExecutionState.SUCCEEDED };
            var builder = new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("ATHENA_PG_CONNECTION")
                ?? "Host=localhost;Username=postgres;Password=postgres");
            builder.Database = request.QueryExecutionContext.Database;
            try
            {
                using (var connection = new NpgsqlConnection(builder.ConnectionString))
                {
                    connection.Open();
                    using (var command = new NpgsqlCommand(request.QueryString, connection))
                    using (var reader = command.ExecuteReader())
                    {
                        // As on Athena, the first row holds the column names, then one row per result row.
                        var resultSet = new ResultSet();
                        var names = new Row();
                        for (int i = 0; i < reader.FieldCount; i++)
                            names.Data.Add(new Datum { VarCharValue = reader.GetName(i) });
                        resultSet.Rows.Add(names);
                        while (reader.Read())
                        {
                            var row = new Row();
                            for (int i = 0; i < reader.FieldCount; i++)
                                row.Data.Add(new Datum { VarCharValue = reader.IsDBNull(i) ? null : Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture) });
                            resultSet.Rows.Add(row);
                        }
                        results[id] = resultSet;
                    }
                }
            }
            catch (NpgsqlException e)
            {
                status.State = QueryExecutionState.FAILED;
                status.StateChangeReason = e.Message;
            }
            executions[id] = new QueryExecution { Status = status };
            return new StartQueryExecutionResponse { QueryExecutionId = id };
        }

        public GetQueryExecutionResponse GetQueryExecution(GetQueryExecutionRequest request)
        {
            if (!executions.TryGetValue(request.QueryExecutionId ?? "", out QueryExecution execution))
                throw new ArgumentException("Unknown query execution id: " + request.QueryExecutionId);
            return new GetQueryExecutionResponse { QueryExecution = execution };
        }

        public GetQueryResultsResponse GetQueryResults(GetQueryResultsRequest request)
        {
            if (!results.TryGetValue(request.QueryExecutionId ?? "", out ResultSet resultSet))
                throw new ArgumentException("No results for query execution id: " + request.QueryExecutionId);
            // As on Athena, a page holds at most 1000 rows; NextToken names where the next page starts.
            int start = int.Parse(request.NextToken ?? "0");
            int count = Math.Min(1000, resultSet.Rows.Count - start);
            return new GetQueryResultsResponse
            {
                ResultSet = new ResultSet { Rows = resultSet.Rows.GetRange(start, count) },
                NextToken = start + count < resultSet.Rows.Count ? (start + count).ToString() : null,
                HttpStatusCode = System.Net.HttpStatusCode.OK
            };
        }
    }
}
