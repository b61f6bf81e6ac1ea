/*
 * Turns configured field mappings into tagged values on an element, and checks a sync
 * configuration before a run. CreateTags walks each tag-value connection, takes a raw value from a
 * tags object or a JSON path, reformats it, and writes it to the element as a value or a note. It
 * also records primary-key tags and puts hierarchy-level values into the caller's tempUrl
 * dictionary. The validators build a JSONPath data filter, decide whether a sync is due this hour,
 * check required settings, and check that hierarchy levels are unique across attribute and tag
 * mappings. A final helper publishes sync parameters as JSON to RabbitMQ.
 */
using SyncAWS.Handlers;
using SyncAWS.Model;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client.Events;
using Jsonata.Net.Native;

namespace SyncAWS.Core
{
    partial class SyncAWS
    {
        /// <summary>
        /// Fills elemento with one TagValue for each connection that yields a non-empty value, and
        /// returns the same element instance and the same tempUrl dictionary it was given, both
        /// changed in place.
        /// </summary>
        private (Element, Dictionary<string, string>) CreateTags(Element elemento, dynamic resource, SyncConfiguration modelSyncConfig, Dictionary<string, string> tempUrl, List<string> columnNames, dynamic tagsList)
        {
            cm.logger.Log("DEBUG", "Start CreateTags", 0);
            // One list is shared by all iterations and is reassigned to elemento.TagValues after
            // each added tag, so any TagValues the element held before are replaced.
            List<TagValue> tagValues = new List<TagValue>();
            // The whole loop sits in this try. An exception outside the inner date try blocks ends
            // processing of the remaining connections, but whatever was already added to the
            // element and tempUrl is still returned.
            try
            {
                List<SyncConfiguration.Connection> tagValueConnectionsConfig = modelSyncConfig.TagValueConnections;
                string stereotype = modelSyncConfig.Stereotype;
                string guidelement = modelSyncConfig.Guid;

                for (int j = 0; j < tagValueConnectionsConfig.Count; j++)
                {
                    string value = null;
                    TagValue tagValue = new TagValue();
                    string attributeNameConfig = tagValueConnectionsConfig[j].Source.Name;

                    string currencySymInTagged = tagValueConnectionsConfig[j].Source.TagValues["Currency symbol"];

                    string dataTypeTagged = tagValueConnectionsConfig[j].Source.TagValues["Data type"];

                    string dateFormatTagged = tagValueConnectionsConfig[j].Source.TagValues["Date format"];

                    string decimalSeparInTagged = tagValueConnectionsConfig[j].Source.TagValues["Decimal separator"];

                    string listSeparInTagged = tagValueConnectionsConfig[j].Source.TagValues["List separator"];

                    string jsonPathTagged = tagValueConnectionsConfig[j].Source.TagValues["JSON Path"];

                    string tagNameTagged = tagValueConnectionsConfig[j].Source.TagValues["Tag name"];

                    string tagNameTarget = tagValueConnectionsConfig[j].Target.Name;

                    string prefix = tagValueConnectionsConfig[j].Target.TagValues["Prefix"];

                    string suffix = tagValueConnectionsConfig[j].Target.TagValues["Suffix"];

                    string dateFormatTarget = tagValueConnectionsConfig[j].Target.TagValues["Date format"];

                    string decimalSeparTarget = tagValueConnectionsConfig[j].Target.TagValues["Decimal separator"];

                    string defHierarchyValue = tagValueConnectionsConfig[j].Target.TagValues["Defines hierarchical folder at level"];

                    string compareValue = tagValueConnectionsConfig[j].Target.TagValues["Compare primary key with"];

                    string isPrimaryKey = tagValueConnectionsConfig[j].Target.TagValues["Is primary key"];

                    string saveInNotes = tagValueConnectionsConfig[j].Target.TagValues["Store in notes"];

                    // Blank settings are normalised here. The data type defaults to lowercase
                    // "string", which matches none of the typed branches below ("String", "Date",
                    // ...), so an unset type takes the plain-copy branch.
                    currencySymInTagged = string.IsNullOrEmpty(currencySymInTagged) ? "" : currencySymInTagged;
                    dataTypeTagged = string.IsNullOrEmpty(dataTypeTagged) ? "string" : dataTypeTagged;
                    dateFormatTagged = string.IsNullOrEmpty(dateFormatTagged) ? "" : dateFormatTagged;
                    decimalSeparInTagged = string.IsNullOrEmpty(decimalSeparInTagged) ? "" : decimalSeparInTagged;
                    listSeparInTagged = string.IsNullOrEmpty(listSeparInTagged) ? "" : listSeparInTagged;
                    attributeNameConfig = string.IsNullOrEmpty(attributeNameConfig) ? "" : attributeNameConfig;
                    jsonPathTagged = string.IsNullOrEmpty(jsonPathTagged) ? "" : jsonPathTagged;
                    tagNameTagged = string.IsNullOrEmpty(tagNameTagged) ? "" : tagNameTagged;
                    tagNameTarget = string.IsNullOrEmpty(tagNameTarget) ? "" : tagNameTarget;
                    prefix = string.IsNullOrEmpty(prefix) ? "" : prefix;
                    suffix = string.IsNullOrEmpty(suffix) ? "" : suffix;
                    dateFormatTarget = string.IsNullOrEmpty(dateFormatTarget) ? "" : dateFormatTarget;
                    decimalSeparTarget = string.IsNullOrEmpty(decimalSeparTarget) ? "" : decimalSeparTarget;
                    // Level "0" means no hierarchical folder, and the comparison defaults to "=".
                    // The flags are compared as exact strings "True" later, so "true" or "TRUE"
                    // counts as false.
                    defHierarchyValue = string.IsNullOrEmpty(defHierarchyValue) ? "0" : defHierarchyValue;
                    compareValue = string.IsNullOrEmpty(compareValue) ? "=" : compareValue;
                    isPrimaryKey = string.IsNullOrEmpty(isPrimaryKey) ? "False" : isPrimaryKey;
                    saveInNotes = string.IsNullOrEmpty(saveInNotes) ? "False" : saveInNotes;

                    // A value comes either from the tags object, when the path is literally
                    // "tags", or from the JSON path. If the path is "tags" but the tag name is
                    // empty or tagsList is null, neither branch runs, value stays null, and the
                    // mapping is skipped.
                    if (!string.IsNullOrEmpty(jsonPathTagged) && jsonPathTagged == "tags" && !string.IsNullOrEmpty(tagNameTagged) && tagsList != null)
                    {
                        JToken tagToken;

                        // tagsList is dynamic and is used like a JObject: TryGetValue with a
                        // JToken out parameter. A missing tag is only logged at DEBUG level.
                        if (tagsList.TryGetValue(tagNameTagged, out tagToken))
                        {
                            value = tagToken.ToString();
                        }
                        else
                        {
                            cm.logger.Log("DEBUG", "CreateTags: The tag '" + tagNameTagged + "' was not found in tags-answer", 0);
                        }
                    }

                    else if (!string.IsNullOrEmpty(jsonPathTagged) && jsonPathTagged != "tags")
                    {
                        // The dynamic result is cast to string. A failure to bind on the dynamic
                        // result falls through to the RuntimeBinderException handler at the end of
                        // the method.
                        value = (string)ValueOfJSONString(resource, jsonPathTagged, listSeparInTagged, stereotype, attributeNameConfig,columnNames);
                    }

                    // Only non-empty values produce a TagValue or a tempUrl entry. An empty or
                    // missing value leaves this mapping out entirely.
                    if (!string.IsNullOrEmpty(value) && value != "")
                    {

                        if (!string.IsNullOrEmpty(currencySymInTagged))
                        {
                            // Every occurrence of the symbol is removed before any parsing. For
                            // example, "$12,50" with symbol "$" becomes "12,50".
                            value = value.Replace(currencySymInTagged, "");
                        }
                        // This branch needs the exact type "String" with both a decimal separator
                        // and a date format set. The date format only selects this branch and is
                        // not applied inside it.
                        if (dataTypeTagged == "String" && !string.IsNullOrEmpty(decimalSeparInTagged) && !string.IsNullOrEmpty(dateFormatTagged))
                        {
                            cm.logger.Log("DEBUG", "CreateTags:Inside  decimalSeparInTagged: " + decimalSeparInTagged + "/ dateFormatInTagged: " + dateFormatTagged, 0);

                            // Replace swaps every occurrence, so "12,50" with "," to "." gives
                            // "12.50", and "1,234,5" gives "1.234.5". If the separator is absent,
                            // the error is logged, yet the TagValue is still added below with its
                            // tag name and no Value or Notes.
                            if (value.Contains(decimalSeparInTagged))
                            {
                                if (saveInNotes == "True")
                                {
                                    // Notes and Value are alternatives. With "Store in notes" set
                                    // to True, the formatted text goes only to Notes.
                                    tagValue.Notes = prefix + value.Replace(decimalSeparInTagged, decimalSeparTarget) + suffix;
                                }
                                else
                                {
                                    tagValue.Value = prefix + value.Replace(decimalSeparInTagged, decimalSeparTarget) + suffix;
                                }
                                if (isPrimaryKey == "True")
                                {
                                    // Key names and operators are appended in pairs, so the same
                                    // index in TagValuesKey and TagValuesKeyOperator describes one
                                    // key. The operator is "LIKE" only when the setting is exactly
                                    // "LIKE", and "=" otherwise.
                                    elemento.TagValuesKey.Add(tagNameTarget);
                                    elemento.TagValuesKeyOperator.Add("LIKE".Equals(compareValue) ? "LIKE" : "=");
                                }
                            }
                            else
                            {
                                cm.logger.Log("ERROR", "CreateTags:: decimal separator in AWS attribute element, does not match with AWS response attribute for \r\n" +
                                    "  JSON value: " + attributeNameConfig + " in AWS element with guid: " + guidelement + " for item number: ", 0);
                            }
                        }

                        else if (dataTypeTagged == "String" && string.IsNullOrEmpty(decimalSeparInTagged) && !string.IsNullOrEmpty(dateFormatTagged))
                        {
                            cm.logger.Log("DEBUG", "CreateTags:Inside  dateFormatInTagged: " + dateFormatTagged, 0);
                            try
                            {
                                // Parsing is exact and culture-invariant. For example,
                                // "31/12/2020"-shaped text with source "dd/MM/yyyy" and target
                                // "yyyy-MM-dd" is rewritten in the target layout. An empty target
                                // format makes ToString use the culture's general "G" format.
                                DateTime dateTag = DateTime.ParseExact(value, dateFormatTagged, CultureInfo.InvariantCulture);
                                if (saveInNotes == "True")
                                {
                                    tagValue.Notes = prefix + dateTag.ToString(dateFormatTarget) + suffix;
                                }
                                else
                                {
                                    tagValue.Value = prefix + dateTag.ToString(dateFormatTarget) + suffix;
                                }
                                if (isPrimaryKey == "True")
                                {
                                    elemento.TagValuesKey.Add(tagNameTarget);
                                    elemento.TagValuesKeyOperator.Add("LIKE".Equals(compareValue) ? "LIKE" : "=");
                                }
                            }
                            catch
                            {
                                // A parse failure is only logged. The empty TagValue still reaches
                                // the list below under its tag name.
                                cm.logger.Log("ERROR", "CreateTags: date: " + value + ".Type string, does not have a correct format", 0);
                            }
                        }
                        else if (dataTypeTagged == "Date" || dataTypeTagged == "Datetime" || dataTypeTagged == "Unix timestamp")
                        {
                            cm.logger.Log("DEBUG", "CreateTags:Inside  dataTypeTagged : Date o dataTypeTagged : Datetime o dataTypeTagged :Unix timestamp", 0);
                            try
                            {
                                // value is already known non-empty here. A Unix timestamp is read as
                                // seconds since 1970 UTC, given in local time like the other dates.
                                if (value != null)
                                {
                                    // With no source format, DateTime.Parse uses the current
                                    // culture. long.Parse and ParseExact failures are caught
                                    // below, and an empty TagValue is still added afterwards.
                                    DateTime dateTag = dataTypeTagged == "Unix timestamp" ? DateTimeOffset.FromUnixTimeSeconds(long.Parse(value)).LocalDateTime
                                        : dateFormatTagged == "" ? DateTime.Parse(value) : DateTime.ParseExact(value, dateFormatTagged, CultureInfo.InvariantCulture);
                                    if (saveInNotes == "True")
                                    {
                                        tagValue.Notes = prefix + dateTag.ToString(dateFormatTarget) + suffix;
                                    }
                                    else
                                    {
                                        tagValue.Value = prefix + dateTag.ToString(dateFormatTarget) + suffix;
                                    }
                                    if (isPrimaryKey == "True")
                                    {
                                        elemento.TagValuesKey.Add(tagNameTarget);
                                        elemento.TagValuesKeyOperator.Add("LIKE".Equals(compareValue) ? "LIKE" : "=");
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                cm.logger.Log("ERROR", "CreateTags: Exception2  creating the element: " + e.Message + " | " + e.StackTrace + " [ " + e.GetType().ToString() + "]", 0);
                            }
                        }
                        else
                        {
                            cm.logger.Log("DEBUG", "CreateTags:relation without additional parameters", 0);
                            // Plain copy: prefix and suffix are wrapped around the
                            // (currency-stripped) value with no conversion.
                            if (saveInNotes == "True")
                            {
                                tagValue.Notes = prefix + value + suffix;
                            }
                            else if (value != null)
                            {
                                tagValue.Value = prefix + value + suffix;
                            }
                            if (isPrimaryKey == "True")
                            {
                                elemento.TagValuesKey.Add(tagNameTarget);
                                elemento.TagValuesKeyOperator.Add("LIKE".Equals(compareValue) ? "LIKE" : "=");
                            }
                        }
                        // Reached for every non-empty value, including the branches that logged a
                        // format error without setting Value or Notes.
                        tagValue.Tag = tagNameTarget;
                        tagValues.Add(tagValue);
                        elemento.TagValues = tagValues;
                        // int.Parse on the level setting throws for non-numeric text, which the
                        // outer catch turns into the end of the loop.
                        if (int.Parse(defHierarchyValue) > 0)
                        {
                            // The key is the level string and the value is the raw text, after
                            // currency stripping but before prefix, suffix or reformatting.
                            // Dictionary.Add throws if the level already exists, for example two
                            // mappings both at "1", and the outer catch then stops the loop.
                            tempUrl.Add(defHierarchyValue, value);
                        }
                        cm.logger.Log("DEBUG", "CreateTags: The AWS Athena Column " + attributeNameConfig + " and tagvalue: " + tagNameTarget + " has been created successfully", 0);
                    }
                }
            }
            catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException exception)
            {
                cm.logger.Log("ERROR", "CreateTags-Exception:The value found responds a Array, please correct the path. /" + exception, 0);
            }
            catch (Exception e)
            {
                cm.logger.Log("ERROR", "CreateTags-Exception3 creating the element: " + e.Message + " | " + e.StackTrace + " [ " + e.GetType().ToString() + "]", 0);
            }
            // Returned on every path, including after a caught exception, so callers cannot tell a
            // partial result from a full one.
            return (elemento, tempUrl);
        }

        /// <summary>
        /// Builds a JSONPath filter from the "Attribute name" and "Attribute value" settings. For
        /// example, "status" and "active" give cis[?(@.status == 'active')]. Returns null when
        /// either setting is missing or empty.
        /// </summary>
        private string ValidateFilterMade(SyncConfiguration modelSyncConfig)
        {
            cm.logger.Log("DEBUG", "Start ValidateFilterMade", 0);
            string result = null;
            var tagValues = modelSyncConfig.TagValues;
            string attributeNameValue = "";
            string attributeValue = "";

            // Pairs are filtered by key rather than looked up directly. If several pairs match,
            // the loops below keep the last one.
            var attributeNameKeys = tagValues.Where(pair => pair.Key == "Attribute name");
            var attributesValues = tagValues.Where(pair => pair.Key == "Attribute value");

            foreach (var keyValuePair in attributeNameKeys)
            {
                cm.logger.Log("DEBUG", "Clave: " + keyValuePair.Key + ", Valor: " + keyValuePair.Value, 0);
                attributeNameValue = keyValuePair.Value;
            }
            foreach (var keyValuePair in attributesValues)
            {
                cm.logger.Log("DEBUG", "Clave: " + keyValuePair.Key + ", Valor: " + keyValuePair.Value, 0);
                attributeValue = keyValuePair.Value;
            }
            if (string.IsNullOrEmpty(attributeNameValue) || string.IsNullOrEmpty(attributeValue))
            {
                cm.logger.Log("INFO", "Please fill in all tag value fields to establish the Data filter for element config with guid: " + modelSyncConfig.Guid, 0);
            }
            else
            {
                // Both values are inserted verbatim, with the value wrapped in single quotes.
                result = "cis[?(@." + attributeNameValue + " == '" + attributeValue + "')]";
            }
            cm.logger.Log("DEBUG", "ValidateFilterMade = " + result, 0);
            return result;
        }

        /// <summary>
        /// Returns true when a sync is due, and true only during the hour named in "Read data only
        /// after". Exceptions from malformed settings are not caught here and reach the caller.
        /// </summary>
        private bool TimeValidator(SyncConfiguration elementConfig)
        {
            cm.logger.Log("DEBUG", "start TimeValidator", 0);
            string lastreadValue = elementConfig.TagValues["Last read at"];
            string readdataValue = elementConfig.TagValues["Read data only after"];
            string synctimeValue = elementConfig.TagValues["Synchronize every"];
            string synctimeUnitValue = elementConfig.TagValues["Synchronize units"];
            DateTime currentTime = DateTime.Now;
            // Minutes and seconds are cut here and from the last read time below, so the
            // comparison with the next due time works at hour granularity.
            currentTime = new DateTime(currentTime.Year, currentTime.Month, currentTime.Day, currentTime.Hour, 0, 0);
            // Today at midnight. The configured hours and minutes are added to it next.
            DateTime readingDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);
            // we extract the hours and minutes of the string "11:00" and "12:30"
            readingDate = readingDate.AddHours(double.Parse(readdataValue.Substring(0, 2)));
            // Substring(3, 2) expects the "HH:mm" layout. A string shorter than five characters
            // throws ArgumentOutOfRangeException.
            readingDate = readingDate.AddMinutes(double.Parse(readdataValue.Substring(3, 2)));
            bool flagValidateTime = false;
            // Stays DateTime.MinValue when nothing has been read yet.
            DateTime lastReadingTime = new DateTime();
            if (!string.IsNullOrEmpty(lastreadValue))
            {
                // The stored timestamp must match cm.DEFAULT_TIMESTAMP_FORMAT exactly, or
                // ParseExact throws.
                lastReadingTime = DateTime.ParseExact(lastreadValue, cm.DEFAULT_TIMESTAMP_FORMAT, System.Globalization.CultureInfo.InvariantCulture);
                lastReadingTime = new DateTime(lastReadingTime.Year, lastReadingTime.Month, lastReadingTime.Day, lastReadingTime.Hour, 0, 0);

                // Units are case-sensitive. An unrecognised unit adds nothing, so the next due
                // time is just the hour of the last read.
                if (synctimeUnitValue == "Hours")
                {
                    lastReadingTime = lastReadingTime.AddHours(Convert.ToDouble(synctimeValue));
                }
                else if (synctimeUnitValue == "Days")
                {
                    lastReadingTime = lastReadingTime.AddDays(Convert.ToDouble(synctimeValue));
                }
                else if (synctimeUnitValue == "Weeks")
                {
                    lastReadingTime = lastReadingTime.AddDays(Convert.ToDouble(synctimeValue) * 7);
                }
                else if (synctimeUnitValue == "Months")
                {
                    // Months go through Convert.ToInt32, so a fractional value such as "1.5"
                    // throws FormatException.
                    lastReadingTime = lastReadingTime.AddMonths(Convert.ToInt32(synctimeValue));
                }
            }
            // && binds tighter than ||, so both alternatives require the current hour to equal the
            // configured hour, and the configured minutes are ignored. Example: setting "11:30",
            // now 11:47, so currentTime is 11:00. A last read at 10:15 with 1 Hours gives 10:00 +
            // 1h = 11:00 <= 11:00, which returns true.
            if ((string.IsNullOrEmpty(lastreadValue) && readingDate.Hour == currentTime.Hour) || lastReadingTime <= currentTime && readingDate.Hour == currentTime.Hour)
            {
                flagValidateTime = true;
            }
            else
            {
                // A sync that is not due yet is reported at ERROR level.
                cm.logger.Log("ERROR", "TimeValidator: there are not elements with read data only or valid syncronize values for " +
                    string.Format("element with Guid: {0}. Waiting for valid items. read data only: {1} / Time now: ", elementConfig.Guid, readingDate) +
                    string.Format("{0} / Temp time: {1}", currentTime, lastReadingTime), 0);
            }
            cm.logger.Log("DEBUG", "TimeValidator = " + flagValidateTime, 0);
            return flagValidateTime;
        }

        /// <summary>
        /// Requires each of the eight listed settings that is present to be non-empty. A key that
        /// is absent from TagValues is not checked and does not fail the validation.
        /// </summary>
        private bool TagsParentValidator(SyncConfiguration modelSyncConfig)
        {
            cm.logger.Log("DEBUG", "Start TagsParentValidator", 0);
            bool resultValidation = true;
            foreach (KeyValuePair<string, string> pair in modelSyncConfig.TagValues)
            {
                string tagValueBD = pair.Value;
                string keyPair = pair.Key;
                if (keyPair == "Synchronize every" || keyPair == "Synchronize units" || keyPair == "Read data only after" ||
                    keyPair == "Main package" || keyPair == "Object Type" || keyPair == "Athena Query" || keyPair == "Identity name" ||
                    keyPair == "Is active")
                {
                    if (tagValueBD == "" || tagValueBD == null)
                    {
                        cm.logger.Log("ERROR", "TagsParentValidator - Please fill tag value: "
                            + keyPair + " for SyncAWS element with guid: "
                            + modelSyncConfig.Guid + ", to sync element", 0);
                        resultValidation = false;
                        // Stops at the first empty setting, so only that one is reported.
                        break;
                    }
                }
            }
            cm.logger.Log("DEBUG", "TagsParentValidator = " + resultValidation, 0);
            return resultValidation;
        }

        /// <summary>
        /// Returns false when the same hierarchy level appears twice, whether within the attribute
        /// mappings, within the tag mappings, or once in each. Levels are compared as strings, so
        /// "1" and "01" count as different.
        /// </summary>
        private bool HierarchyValidator(List<SyncConfiguration.Connection> attributesConfig, List<SyncConfiguration.Connection> tagValuesConfig)
        {
            cm.logger.Log("DEBUG", "start HierarchyValidator", 0);
            bool resultValidation = true;
            List<string> tempHierarchy = null;
            bool flagHasValueRepeat = false;
            bool flagHierarchyAttributes = HaveHearchyValues(attributesConfig);
            bool flagHierarchyTagValues = HaveHearchyValues(tagValuesConfig);

            if (flagHierarchyAttributes) // we validate the Attributes mapping
            {
                // tempHierarchy is null here. Any list the helper builds stays local to it, so the
                // caller's variable is still null and MakeHerarchyList below starts from scratch.
                flagHasValueRepeat = HaveHearchyValuesRepeat(attributesConfig, tempHierarchy);
                if (!flagHasValueRepeat)
                {
                    tempHierarchy = MakeHerarchyList(attributesConfig, tempHierarchy);
                }
            }
            // Tag levels are appended to the same list the attribute levels built. A level used by
            // both an attribute and a tag mapping makes the list null. Example: attributes "1" and
            // tags "1" give false, while attributes "1" and tags "2" give true.
            if (flagHierarchyTagValues && !flagHasValueRepeat) // we validate the TAGs mapping
            {
                tempHierarchy = MakeHerarchyList(tagValuesConfig, tempHierarchy);
            }
            // With no levels configured anywhere, there is nothing to compare, so the result is
            // true.
            if (!flagHierarchyAttributes &&!flagHierarchyTagValues)
            {
                resultValidation = true;
            }
            else if (tempHierarchy == null)
            {
                resultValidation = false;
            }
            cm.logger.Log("DEBUG", "HierarchyValidator = " + resultValidation.ToString(), 0);
            return resultValidation;
        }
        /// <summary>
        /// True if any connection has a level other than empty or the exact string "0". "00" counts
        /// as a level.
        /// </summary>
        private bool HaveHearchyValues(List<SyncConfiguration.Connection> ports)
        {
            bool flagHierarchy = false;
            foreach (SyncConfiguration.Connection connection in ports)
            {
                string defHierarchyValue = connection.Target.TagValues["Defines hierarchical folder at level"];
                if (defHierarchyValue != "0" && !string.IsNullOrEmpty(defHierarchyValue))
                {
                    flagHierarchy = true;
                }
            }
            cm.logger.Log("DEBUG", "HaveHearchyValues for attributes = " + flagHierarchy, 0);
            return flagHierarchy;
        }

        /// <summary>
        /// Reports whether any level repeats within one mapping list. It writes to the console
        /// instead of the logger.
        /// </summary>
        private bool HaveHearchyValuesRepeat(List<SyncConfiguration.Connection> ports, List<string> tempHierarchy)
        {
            bool haveHierarchyValuesRepeat = false;

            foreach (SyncConfiguration.Connection connection in ports)
            {
                string defHierarchyValue = connection.Target.TagValues["Defines hierarchical folder at level"];
                if (defHierarchyValue != "0" && !string.IsNullOrEmpty(defHierarchyValue))
                {
                    if (tempHierarchy == null)
                    {
                        // Assigning the parameter creates a list seen only inside this method. The
                        // caller's reference is not changed.
                        tempHierarchy = new List<string> { defHierarchyValue };
                    }
                    else if (!tempHierarchy.Contains(defHierarchyValue))
                    {
                        tempHierarchy.Add(defHierarchyValue);
                    }
                    else
                    {
                        Console.WriteLine("MakeHerarchyList: hierarchical folder at level can't have repeated values: " + defHierarchyValue);
                        haveHierarchyValuesRepeat = true;
                        break;
                    }
                }
            }
            cm.logger.Log("DEBUG", "HaveHearchyValuesRepeat for attributes = " + haveHierarchyValuesRepeat, 0);
            return haveHierarchyValuesRepeat;
        }

        /// <summary>
        /// Adds each non-zero level to tempHierarchy, creating the list if it is null. A list that
        /// is passed in is extended in place.
        /// </summary>
        private List<string> MakeHerarchyList(List<SyncConfiguration.Connection> ports, List<string> tempHierarchy)
        {
            cm.logger.Log("DEBUG", "start MakeHerarchyList", 0);
            foreach (SyncConfiguration.Connection connection in ports)
            {
                string defHierarchyValue = connection.Target.TagValues["Defines hierarchical folder at level"];
                if (defHierarchyValue != "0" && !string.IsNullOrEmpty(defHierarchyValue))
                {
                    if (tempHierarchy == null)
                    {
                        tempHierarchy = new List<string> { defHierarchyValue };
                        cm.logger.Log("INFO", "MakeHerarchyList: New hierarchical folder at level value: " + defHierarchyValue, 0);
                    }
                    else if (!tempHierarchy.Contains(defHierarchyValue))
                    {
                        tempHierarchy.Add(defHierarchyValue);
                        cm.logger.Log("INFO", "MakeHerarchyList: New hierarchical folder at level value: " + defHierarchyValue, 0);
                    }
                    else
                    {
                        cm.logger.Log("ERROR", "MakeHerarchyList: hierarchical folder at level can't have repeated values: " + defHierarchyValue, 0);
                        // On a duplicate, the whole list is discarded and null is returned, which
                        // HierarchyValidator treats as failure.
                        tempHierarchy = null;
                        break;
                    }
                }
            }
            return tempHierarchy;
        }
        /// <summary>
        /// Serialises the parameters with Json.NET and publishes the text on the sync-proxy routing
        /// key through the dedicated publish channel.
        /// </summary>
        private void SendToRabbitSyncParameter(SyncParameters syncParameter)
        {
            string message = JsonConvert.SerializeObject(syncParameter);
            rbMQ.Publish(message, cm.MQ_SYNCPROXY_ROUTING_KEY, rbMQ.publishChannelSyncProxy);
        }
    }
}
