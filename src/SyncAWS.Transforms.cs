/*
 * Reshapes JSON for the sync: it rewrites tag lists, turns a string-valued relations field into
 * nested arrays, and runs JSONata expressions over either an Athena query result or an already
 * serialized JSON string. Every method catches its own exceptions, logs them through cm.logger and
 * returns null instead of throwing, so callers must check for null. The two JSONata overloads
 * differ only in input: one serializes the GetQueryResultsResponse to JSON first, the other
 * evaluates the given string as is.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using Amazon;
using Amazon.Athena.Model;
using Amazon.Runtime;
using Jsonata.Net.Native;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SyncAWS.Model;
using Formatting = Newtonsoft.Json.Formatting;

namespace SyncAWS.Core
{
    internal partial class SyncAWS
    {
        #region tags 

        /// <summary>
        /// Builds a new TagValue list from the "Tag" and "Value" tokens of each element and
        /// converts it back to a JArray; an element lacking either key throws on ToString, so the
        /// whole call returns null rather than a partial list.
        /// </summary>
        private JArray GetTagValuesConnector(JArray tagsList)
        {
            try
            {                
                var transformedTagList = new List<TagValue>();
                foreach (var tag in tagsList)
                {
                    var tagValue = new TagValue();
                    var tagName = tag["Tag"].ToString();
                    var value = tag["Value"].ToString();
                    // For the timestamp entry the incoming Value holds the real tag name, so
                    // {"Tag":"Sync timestamp tag","Value":"LastSync"} becomes
                    // {"Tag":"LastSync","Value":<local time now in cm.DEFAULT_TIMESTAMP_FORMAT>}.
                    if (tagName == "Sync timestamp tag")
                    {
                        tagValue.Tag = value;
                        tagValue.Value = DateTime.Now.ToString(cm.DEFAULT_TIMESTAMP_FORMAT);
                    }
                    else
                    {
                        tagValue.Tag = tagName;
                        tagValue.Value = value;
                    }                    
                    transformedTagList.Add(tagValue);
                }
                // Serializing and reparsing yields a JArray whose property names come from
                // TagValue's serialization.
                return JArray.Parse(JsonConvert.SerializeObject(transformedTagList));
            }
            catch (Exception e)
            {
                cm.logger.Log("ERROR", "GetTagValuesConnector-Exception: " + e, 0);
                return null;
            }
        }

        #endregion

        #region Relations 

        /// <summary>
        /// Sets the relationships of each relation to the array parsed from the value under the given key
        /// </summary>
        private string FlattenJsonRelations(dynamic awsJsonataTransformRelations, string keyNameAsJsonString)
        {
            cm.logger.Log("DEBUG", "Start FlattenJsonRelations", 0);
            
            try
            {
                // The dynamic argument must support Count and indexing, and each element's value
                // under keyNameAsJsonString must be a string holding a JSON array; if any element
                // fails to parse, the method logs and returns null.
                for (var i = 0; i < awsJsonataTransformRelations.Count; i++)
                {                    
                    var relationships = JArray.Parse((string)awsJsonataTransformRelations[i][keyNameAsJsonString]);
                    // Adds or replaces a "relationships" property; the string under the original
                    // key stays in place unless that key is itself "relationships".
                    awsJsonataTransformRelations[i].relationships = relationships;
                }

                string finalRelations = JsonConvert.SerializeObject(awsJsonataTransformRelations);                
                cm.logger.Log("DEBUG", "FlattenJsonRelations: Close datareader", 0);
                return finalRelations;
            }
            catch (Exception e)
            {
                cm.logger.Log("ERROR", "FlattenJsonRelations-Exception creating the element: " + e.Message + " | " + e.StackTrace + " [ " + e.GetType().ToString() + "]", 0);
                return null;
            }
        }

        #endregion  
        
        /// <summary>
        /// JSONata transform with Response Object from Athena using Jsonata.Net.Native
        /// </summary>
        /// <param name="awsResponse">AWS response FROM athena</param>
        /// <param name="jsonataExpression">Json expression in string</param>
        private dynamic TransformJsonWithJsonataNative(GetQueryResultsResponse awsResponse, string jsonataExpression) 
        {
            cm.logger.Log("DEBUG", "Start TransformJsonWithJsonataNative", 0);

            dynamic resultsJson = null;
            try
            {
                string jsonStr = JsonConvert.SerializeObject(awsResponse);
                var jsonata = new JsonataQuery(jsonataExpression);

                // Eval returns the result as a JSON text, which DeserializeObject parses without a
                // target type; a null outcome is logged together with the expression and the full
                // serialized input for diagnosis.
                resultsJson = JsonConvert.DeserializeObject(jsonata.Eval(jsonStr));
                if (resultsJson != null)
                {
                    cm.logger.Log("DEBUG", "JSONata successfully transformed", 0);
                }
                else
                {
                    cm.logger.Log("ERROR", "The JSONata transformation was not successful for JSONata expression:" + jsonataExpression + " in the JSON input: " + jsonStr, 0);
                }
            } 
            catch (Exception e) 
            {
                cm.logger.Log("ERROR", "TransformJsonWithJsonataNative-Exception: " + e, 0);
            }

            // Still null if serialization, query parsing or evaluation threw.
            return resultsJson;
        }

        /// <summary>
        /// JSONata transform of a serialized JSON string using Jsonata.Net.Native
        /// </summary>
        /// <param name="jsonSerialize">Serialized JSON input</param>
        /// <param name="jsonataExpression">Json expression in string</param>
        private dynamic TransformJsonWithJsonataNative(string jsonSerialize, string jsonataExpression)
        {
            cm.logger.Log("DEBUG", "Start TransformJsonWithJsonataNative", 0);

            dynamic resultsJson = null;
            try
            {                                
                var jsonata = new JsonataQuery(jsonataExpression);

                // Unlike the Athena overload, there is no null check here, so success is logged
                // even when the result is null.
                resultsJson = JsonConvert.DeserializeObject(jsonata.Eval(jsonSerialize));

                cm.logger.Log("DEBUG", "JSONata successfully transformed", 0);                
            }
            catch (Exception e)
            {
                cm.logger.Log("ERROR", "TransformJsonWithJsonataNative-Exception: " + e, 0);
            }

            return resultsJson;
        }

    }
}
