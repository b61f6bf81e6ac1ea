// Stand-in for AWSSDK.Athena's request and response types (not served here): only the members
// that the service and the stand-in client use.
using System.Collections.Generic;
using Amazon.Runtime;

namespace Amazon.Athena.Model
{
    public class QueryExecutionContext
    {
        public string Database { get; set; }
    }

    public class ResultConfiguration
    {
        public string OutputLocation { get; set; }
    }

    public class StartQueryExecutionRequest
    {
        public string QueryString { get; set; }
        public QueryExecutionContext QueryExecutionContext { get; set; }
        public ResultConfiguration ResultConfiguration { get; set; }
    }

    public class StartQueryExecutionResponse : AmazonWebServiceResponse
    {
        public string QueryExecutionId { get; set; }
    }

    public class GetQueryExecutionRequest
    {
        public string QueryExecutionId { get; set; }
    }

    public class QueryExecutionStatus
    {
        public QueryExecutionState State { get; set; }
        public string StateChangeReason { get; set; }
    }

    public class QueryExecution
    {
        public QueryExecutionStatus Status { get; set; }
    }

    public class GetQueryExecutionResponse : AmazonWebServiceResponse
    {
        public QueryExecution QueryExecution { get; set; }
    }

    public class GetQueryResultsRequest
    {
        public string QueryExecutionId { get; set; }
        public string NextToken { get; set; }
    }

    public class Datum
    {
        public string VarCharValue { get; set; }
    }

    public class Row
    {
        public List<Datum> Data { get; set; } = new List<Datum>();
    }

    public class ResultSet
    {
        public List<Row> Rows { get; set; } = new List<Row>();
    }

    public class GetQueryResultsResponse : AmazonWebServiceResponse
    {
        public ResultSet ResultSet { get; set; }
        public string NextToken { get; set; }
    }
}
