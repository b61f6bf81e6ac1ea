/*
 * Builds an Element from one AWS resource's JSON, driven by the tag values of a sync
 * configuration. MakeElement reads the object type, stereotype, main package and timestamp tag
 * from the configuration. It pulls a tags object out of the resource once, then passes the element
 * and a package URL map through CreateAttributes and then CreateTags, taking the updated pair back
 * from each. Finally it stamps the sync time and turns the URL map into a list ordered by key.
 * ValueOfJSONString resolves one configured JSON path against the resource and returns null when
 * nothing is found.
 */
using Jsonata.Net.Native;
using Newtonsoft.Json.Linq;
using Sparx.Tools.Trace;
using SyncAWS.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SyncAWS.Core
{
    partial class SyncAWS
    {
        /// <summary>
        /// Returns null instead of a partly filled element when any step throws, so the caller gets
        /// either a complete element or nothing.
        /// </summary>
        private Element MakeElement(dynamic resource, SyncConfiguration modelSyncConfig, List<string> columnNames)
        {
            cm.logger.Log(EventType.DEBUG, "Start MakeElement ");
            Element element = new Element();

            try
            {
                // Each lookup throws if the configuration lacks that key, and the catch below then
                // turns the result into null.
                string syncTimestampTag = modelSyncConfig.TagValues["Sync timestamp tag"];
                element.Type = modelSyncConfig.TagValues["Object Type"];
                element.Stereotype = modelSyncConfig.TagValues["Stereotype"];
                element.PackageGUID = modelSyncConfig.TagValues["Main package"];

                element.TagValuesKey = new List<string>();
                element.TagValuesKeyOperator = new List<string>();
                element.AttributesToSync = new List<string>();
                Dictionary<string, string> packageURLs = new Dictionary<string, string>();

                // Computed once and handed to both builders so they read the same tags object.
                JObject resourceJson = GetTagsFromJson(resource);
                var elementMade = CreateAttributes(element, resource, modelSyncConfig, packageURLs, columnNames, resourceJson);
                element = elementMade.Item1;
                packageURLs = elementMade.Item2;
                // Runs after CreateAttributes on the element and URL map it returned, so URLs
                // gathered by both steps accumulate in one dictionary.
                elementMade = CreateTags(element, resource, modelSyncConfig, packageURLs, columnNames, resourceJson);
                element = elementMade.Item1;
                packageURLs = elementMade.Item2;

                // Skips the timestamp and URLs when a builder handed back a null element.
                if (element != null)
                {
                    // An empty tag name in the configuration turns timestamping off.
                    if (syncTimestampTag != "")
                    {
                        // Uses local time formatted with the shared default format.
                        element.TagValues.Add(new TagValue { Tag = syncTimestampTag, Value = DateTime.Now.ToString(cm.DEFAULT_TIMESTAMP_FORMAT) });
                    }
                    if (packageURLs.Count > 0)
                    {
                        List<string> urls = new List<string>();
                        // Sorts by key with the default string comparer, so keys "2" and "10" come
                        // out as "10", then "2".
                        foreach (KeyValuePair<string, string> item in packageURLs.OrderBy(x => x.Key))
                        {
                            urls.Add(item.Value);
                        }
                        element.PackageURL = urls;
                    }
                    
                }
            }
            catch (Exception ex)
            {                
                cm.logger.Log(EventType.ERROR, "MakeElement-Exception creating the element: " + ex.Message + " | " + ex.StackTrace + " [ " + ex.GetType().ToString() + "]");
                element = null; // to ensure not to return some part of a package which fail completely the sync
            }
            return element;
        }

        private JObject GetTagsFromJson(dynamic resource)
        {
            cm.logger.Log(EventType.DEBUG, "Start GetTagsFromJson ");

            JObject resourceJson = new JObject();
            try
            {
                // SelectToken gives null when there is no tags property.
                dynamic tagsJson = resource.SelectToken("$.tags");
                // A tags value that is a JValue (for example a plain string) makes the whole
                // resource serve as the tag source.
                if (tagsJson is JValue)
                {
                    resourceJson = JObject.Parse(resource.ToString());
                }
                else
                {
                    // Yields null when tags is missing or is not an object, for example an array.
                    resourceJson = tagsJson as JObject;
                }
            }
            catch (Exception ex)
            {
                // On failure the empty JObject created above is returned.
                cm.logger.Log(EventType.ERROR, "GetTagsFromJson-Exception: " + ex);
            }
            return resourceJson;
        }

        private string ValueOfJSONString(dynamic resource, string path, string listSeparator, string stereotype, string JsonValueName, List<string> columnNames)
        {
            cm.logger.Log(EventType.DEBUG, "Start ValueOfJSONString ");
            string valueReturn = null;
            if (path != null)
            {
                try
                {
                    // Gives -1 when the name is not in columnNames.
                    int col = columnNames.IndexOf(JsonValueName);
                    // Paths with a "[n]" marker stand for list entries and are joined by
                    // ListNestedValues using listSeparator.
                    if (path.Contains("[n]"))
                    {
                        valueReturn = ListNestedValues(resource, path, listSeparator, col);
                    }
                    else
                    {
                        // A path that matches nothing leaves null, which the next check logs at
                        // debug level only.
                        valueReturn = resource.SelectToken("$." + path);
                        if (string.IsNullOrEmpty(valueReturn))
                        {
                            cm.logger.Log(EventType.DEBUG, "ValueOfJSONString: Attribute not found for path: \"" + path + "\", in AWS element with stereotype: " + stereotype + ", please check and fill the JSON Path attribute to sync the element");
                        }
                    }
                }
                catch (Newtonsoft.Json.JsonException)
                {
                    // SelectToken throws this for a path it cannot parse, and the message assumes
                    // the cause is an empty path.
                    cm.logger.Log(EventType.ERROR, "ValueOfJSONString: The JSON Path attribute is empty for AWS element with stereotype: " + stereotype + ", please check and fill all the JSON Path attribute to sync the element");
                }
                catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
                {
                    cm.logger.Log(EventType.ERROR, "ValueOfJSONString: Attribute not found for path: \"" + path + "\", in AWS element with stereotype: " + stereotype + ", please check and fill the JSON Path attribute to sync the element");
                }
            }
            else
            {
                // A null path is only logged, and the method returns null.
                cm.logger.Log(EventType.ERROR, "ValueOfJSONString: The JSON Path attribute: \"" + JsonValueName + "\" is empty for AWS element with stereotype: " + stereotype + ", please check and fill the JSON Path attribute to sync the attribute");
            }
            return valueReturn;
        }
    }
}
