/*
 * Copies values from a cloud resource description onto a model Element, using the attribute
 * connections of a sync configuration. For each connection it reads source and target tag values
 * and fills blanks with defaults. It then takes the value either from a tag list, when the JSON
 * path is "tags", or from the resource through ValueOfJSONString. A non-empty value gets the
 * target prefix and suffix and is written to one of eight element fields, which is also recorded
 * in AttributesToSync. When the connection sets a folder level, the value is also stored in
 * tempUrl under that level. Both the element and tempUrl are handed back to the caller.
 */
using Amazon;
using Amazon.Athena;
using Amazon.Runtime;
using Newtonsoft.Json.Linq;
using SyncAWS.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text.Json;
using System.Timers;

namespace SyncAWS.Core
{
    partial class SyncAWS
    {
        /// <summary>
        /// Works through the connections in list order, so a later connection aimed at the same
        /// element field overwrites an earlier one. Any exception ends the loop, and changes made
        /// by earlier connections are kept.
        /// </summary>
        private (Element elemento, Dictionary<string, string> tempUrl) CreateAttributes(Element elemento, dynamic resource, SyncConfiguration modelSyncConfig, Dictionary<string, string> tempUrl, List<string> columnNames, dynamic tagsList)
        {
            cm.logger.Log("DEBUG", "Start CreateAttributes ");
            try
            {
                // Obtengo el listado de las conexiones del attribue
                List<SyncConfiguration.Connection> LstConnections = modelSyncConfig.AttributeConnections;
                // Obtengo el Stereotype de destino
                string stereotype = modelSyncConfig.Stereotype;

                // Analizo el listado
                for (int con = 0; con < LstConnections.Count; con++)
                {
                    // Lo primero es limpiar el valor
                    string valueOf = null;

                    // Obtengo información de source de la conexión
                    string TagSourceName = LstConnections[con].Source.Name;
                    // Each setting is read by its exact tag name from the source or target end of
                    // the connection.
                    string TagSourceCurrencySymbol = LstConnections[con].Source.TagValues["Currency symbol"];
                    string TagSourceDataType = LstConnections[con].Source.TagValues["Data type"];
                    string TagSourceDateFormat = LstConnections[con].Source.TagValues["Date format"];
                    string TagSourceDecimalSeparator = LstConnections[con].Source.TagValues["Decimal separator"];
                    string TagSourceJSONPath = LstConnections[con].Source.TagValues["JSON Path"];
                    string TagSourceListSeparator = LstConnections[con].Source.TagValues["List separator"];
                    string TagSourceTagName = LstConnections[con].Source.TagValues["Tag name"];

                    // Obtengo información de target de la conexión
                    string TagTargetDefinesHierarchicalFolderAtLevel = LstConnections[con].Target.TagValues["Defines hierarchical folder at level"];
                    string TagTargetPrefix = LstConnections[con].Target.TagValues["Prefix"];
                    string TagTargetSuffix = LstConnections[con].Target.TagValues["Suffix"];
                    string TagTargetCompareprimarykeywith = LstConnections[con].Target.TagValues["Compare primary key with"];
                    string TagTargetIsPrimaryKey = LstConnections[con].Target.TagValues["Is primary key"];
                    string TagTargetElementAttribute = LstConnections[con].Target.TagValues["Element attribute"];

                    //Asigno valores por defecto si están nulos o vacíos los datos importantes
                    TagSourceName = String.IsNullOrEmpty(TagSourceName) ? "" : TagSourceName;
                    TagSourceCurrencySymbol = String.IsNullOrEmpty(TagSourceCurrencySymbol) ? "" : TagSourceCurrencySymbol;
                    // A missing data type falls back to "string". The other source settings fall
                    // back to an empty string.
                    TagSourceDataType = String.IsNullOrEmpty(TagSourceDataType) ? "string" : TagSourceDataType;
                    TagSourceDateFormat = String.IsNullOrEmpty(TagSourceDateFormat) ? "" : TagSourceDateFormat;
                    TagSourceDecimalSeparator = String.IsNullOrEmpty(TagSourceDecimalSeparator) ? "" : TagSourceDecimalSeparator;
                    TagSourceJSONPath = String.IsNullOrEmpty(TagSourceJSONPath) ? "" : TagSourceJSONPath;
                    TagSourceListSeparator = String.IsNullOrEmpty(TagSourceListSeparator) ? "" : TagSourceListSeparator;
                    TagSourceTagName = String.IsNullOrEmpty(TagSourceTagName) ? "" : TagSourceTagName;

                    // "0" means the value defines no folder level. It also gives Int32.Parse below
                    // a number to read when the tag is blank.
                    TagTargetDefinesHierarchicalFolderAtLevel = String.IsNullOrEmpty(TagTargetDefinesHierarchicalFolderAtLevel) ? "0" : TagTargetDefinesHierarchicalFolderAtLevel;
                    TagTargetPrefix = String.IsNullOrEmpty(TagTargetPrefix) ? "" : TagTargetPrefix;
                    TagTargetSuffix = String.IsNullOrEmpty(TagTargetSuffix) ? "" : TagTargetSuffix;
                    // The default operator "=" makes key matching exact unless "LIKE" is
                    // configured.
                    TagTargetCompareprimarykeywith = String.IsNullOrEmpty(TagTargetCompareprimarykeywith) ? "=" : TagTargetCompareprimarykeywith;
                    // The comparison below checks for exactly "True", so any other text, including
                    // "true", leaves the field as a non-key.
                    TagTargetIsPrimaryKey = String.IsNullOrEmpty(TagTargetIsPrimaryKey) ? "False" : TagTargetIsPrimaryKey;
                    TagTargetElementAttribute = String.IsNullOrEmpty(TagTargetElementAttribute) ? "" : TagTargetElementAttribute;

                    // Se obtiene el valor correspondiente al TAG desde el Tags-api
                    if (!String.IsNullOrEmpty(TagSourceJSONPath) && // no está vacío el json path
                        TagSourceJSONPath == "tags" && !String.IsNullOrEmpty(TagSourceTagName)      // y es un tag - y igualmente el tag está informado
                        && tagsList != null)    // y viene informado el tagsList
                    {
                        // Miro si está el tag dentro de la la lista de tags
                        if (tagsList.TryGetValue(TagSourceTagName, out JToken value))
                        {
                            // The tag's JSON token is turned into text as it stands, with no
                            // parsing of data type, date or number format.
                            valueOf = value.ToString();
                        }
                        else
                        {
                            // When the path is "tags" but the tag name is empty or tagsList is
                            // null, no branch runs. valueOf then stays null and this connection is
                            // skipped.
                            cm.logger.Log("DEBUG", "CreateAttributes: The tag '" + TagSourceTagName + "' was not found in tags-answer");
                        }
                    }
                    else if (!String.IsNullOrEmpty(TagSourceJSONPath) && TagSourceJSONPath != "tags")
                    {
                        // se obtiene el valor correspondiente del objeto resource
                        valueOf = ValueOfJSONString(resource, TagSourceJSONPath, TagSourceListSeparator, stereotype, TagSourceName, columnNames);
                    }

                    // A null or empty value skips the connection completely. No prefix or suffix
                    // is added, no field is set and no folder level is recorded.
                    if (!String.IsNullOrEmpty(valueOf) && valueOf != "")
                    {
                        // Example: with prefix "app-", value "web" and suffix "-01", the stored
                        // value is "app-web-01".
                        valueOf = TagTargetPrefix + valueOf + TagTargetSuffix;     // le agrego al prefijo y sufijo

                        //1=Ok se crea el Name
                        if (TagTargetElementAttribute == "Name")
                        {
                            elemento.Name = valueOf;
                            // Name and Alias are the only fields that can be marked as keys.
                            elemento.AttributesToSync.Add(TagTargetElementAttribute);

                            // The key flag is only ever set to true here, never cleared, so a flag
                            // from an earlier connection or an earlier call stays set.
                            if (TagTargetIsPrimaryKey == "True")
                            {
                                elemento.NameIsKey = true;
                            }
                            // The operator is set even when the attribute is not a key. The
                            // comparison is ordinal and case-sensitive, so "like" gives "=".
                            elemento.NameKeyOperator = "LIKE".Equals(TagTargetCompareprimarykeywith) ? "LIKE" : "=";
                        }
                        else if (TagTargetElementAttribute == "Alias")
                        {
                            elemento.Alias = valueOf;
                            elemento.AttributesToSync.Add(TagTargetElementAttribute);

                            if (TagTargetIsPrimaryKey == "True")
                            {
                                elemento.AliasIsKey = true;
                            }
                            elemento.AliasKeyOperator = "LIKE".Equals(TagTargetCompareprimarykeywith) ? "LIKE" : "=";
                        }
                        else if (TagTargetElementAttribute == "Author")
                        {
                            // The remaining fields are plain copies with no key handling. An
                            // attribute name that matches none of the eight is ignored, but the
                            // folder-level step below still runs.
                            elemento.Author = valueOf;
                            elemento.AttributesToSync.Add(TagTargetElementAttribute);
                        }
                        else if (TagTargetElementAttribute == "Notes")
                        {
                            elemento.Notes = valueOf;
                            elemento.AttributesToSync.Add(TagTargetElementAttribute);
                        }
                        else if (TagTargetElementAttribute == "Version")
                        {
                            elemento.Version = valueOf;
                            elemento.AttributesToSync.Add(TagTargetElementAttribute);
                        }
                        else if (TagTargetElementAttribute == "Status")
                        {
                            elemento.Status = valueOf;
                            elemento.AttributesToSync.Add(TagTargetElementAttribute);
                        }
                        else if (TagTargetElementAttribute == "Phase")
                        {
                            elemento.Phase = valueOf;
                            elemento.AttributesToSync.Add(TagTargetElementAttribute);
                        }
                        else if (TagTargetElementAttribute == "Keywords")
                        {
                            elemento.Keywords = valueOf;
                            elemento.AttributesToSync.Add(TagTargetElementAttribute);
                        }

                        // Only positive levels are recorded, so "0" and negative numbers skip this
                        // step. Text that is not a number throws FormatException, which ends the
                        // loop through the catch block.
                        if (Int32.Parse(TagTargetDefinesHierarchicalFolderAtLevel) > 0)
                        {
                            // Example: level "2" with value "prod" stores tempUrl["2"] = "prod". A
                            // level already in the dictionary makes Add throw ArgumentException,
                            // which stops the remaining connections.
                            tempUrl.Add(TagTargetDefinesHierarchicalFolderAtLevel, valueOf);
                        }

                        cm.logger.Log("DEBUG", "CreateAttributes: The Attribute \"" + TagSourceJSONPath + "\" has been created successfully");
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is logged and not rethrown, so the caller always gets a result and
                // cannot tell from it that processing stopped early.
                cm.logger.Log("ERROR", "CreateAttributes-Exception creating the attribute: " + ex.Message + " | " + ex.StackTrace + " [ " + ex.GetType().ToString() + "]");
            }
            // Returns the element and tempUrl as they were left, including any partial updates
            // made before an exception.
            return (elemento, tempUrl);
        }
    }
}
