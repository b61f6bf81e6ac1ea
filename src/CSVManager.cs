/*
 * Builds delimited text files, one row per element. CSVPath names a file in the configured
 * generation folder from the element's stereotype and a counter, MakeFlatFile creates it empty,
 * WriteCSVTitles appends a header row and WriteInFlatFile appends a data row. Header and data rows
 * walk element.TagValuesKey in the same order, so each tag value lands under the title of its key.
 * All writes append through WriteLineCSV, which catches exceptions and returns false. The
 * ConfigManager passed in supplies both the output folder and the logger.
 */
using SyncAWS.Core;
using SyncAWS.Model;
using System;
using System.Text;
using System.IO;
using System.Diagnostics;

namespace SyncAWS.Core
{
    class CSVManager
    {
        /// <summary>
        /// Shared settings: CSV_GENERATION_FOLDER is used to build file paths, and logger receives
        /// every message written here.
        /// </summary>
        private readonly ConfigManager cm;
        public CSVManager(ConfigManager cm)
        {
            this.cm = cm;
        }
        /**
         * Calculate CSV path for a given event counter to be used to create the file
         * 
         * */
        public string CSVPath(SyncConfiguration modelSyncConfig, int numberCSV)
        {
            // The stereotype is the third entry returned by GetProfileAndStereotype. For example,
            // with CSV_GENERATION_FOLDER "C:\out", a Stereotype tag of "Profile::Table" and
            // numberCSV 3, the result is "C:\out\Table3.csv".
            string profileStereotype = modelSyncConfig.TagValues["Stereotype"];
            string[] profileStereotypeArray = GetProfileAndStereotype(profileStereotype);
            string stereotype = profileStereotypeArray[2];
            // When the Stereotype tag is null or empty, entry 2 is null and string concatenation
            // treats it as empty, so the name is only the counter, such as "\3.csv".
            string nameCSV = "\\" + stereotype + numberCSV.ToString() + ".csv";
            string filePath = cm.CSV_GENERATION_FOLDER + nameCSV;

            return filePath;
        }

        /**
         * Creates an empty CSV file
         * 
         */
        public void MakeFlatFile(string filePath)
        {
            this.cm.logger.Log("DEBUG", "start MakeFlatFile", 0);

            // File.Create replaces any existing file at the path with an empty one. Close releases
            // the handle at once, so the later appends in WriteLineCSV can open the same file.
            File.Create(filePath).Close();
            cm.logger.Log("INFO", "the empty CSV file was created in: " + filePath, 0);
        }

        /**
         * Write values of the element on a CSV process file.
         * */
        public bool WriteInFlatFile(Element element, string filePath, string separator) {
            this.cm.logger.Log("DEBUG", "start WriteInFlatFile", 0);
            // The row comes from MakeCSVLine, whose column order matches the titles that
            // WriteCSVTitles writes for the same element.
            string lineWriten = this.MakeCSVLine(element, separator);
            return this.WriteLineCSV(filePath, lineWriten);
        }

        public bool WriteLineCSV(string filePath, string values) {
            // Becomes true only after WriteLine returns. Any exception leaves it false and is
            // logged rather than rethrown.
            bool writed = false;
            try
            {
                // The true argument opens the file in append mode, so each call adds one line
                // after the existing content. The file is created if it does not exist yet.
                using (StreamWriter sw = new StreamWriter(filePath, true, System.Text.Encoding.UTF8))
                {
                    sw.WriteLine(values);
                    this.cm.logger.Log("DEBUG", "WriteLineCSV: Written row -> " + values, 0);
                    sw.Close();
                    writed = true;
                }
            }
            catch (System.UnauthorizedAccessException e)
            {
                this.cm.logger.Log("ERROR", "WriteCSVTitles-Exception: " + e.ToString(), 0);
                this.cm.logger.Log("ERROR", "WriteCSVTitles-Exception: Please correct the file's location or permissions for synchronization.", 0);
            }
            catch (Exception e)
            {
                this.cm.logger.Log("ERROR", "WriteCSVTitles-Exception: " + e.Message + " | " + e.StackTrace + " [ " + e.GetType().ToString() + "]", 0);
            }
            return writed;
        }

        public string MakeCSVLine(Element element, string separator) {
            this.cm.logger.Log("DEBUG", "start MakeCSVLine", 0);
            // The first three columns are fixed, and the tag columns follow in TagValuesKey order.
            // Only the first tag value whose Tag equals the key is used. When its Value is null or
            // empty, its Notes are written instead.
            string line = element.Name + separator + element.Type + separator + element.Stereotype + separator;
            int totalTagValuesKeyContained = element.TagValuesKey.Count;
            int totalTagValuesKeyContainedLoop = 0;
            foreach (string key in element.TagValuesKey)
            {
                foreach (TagValue tv in element.TagValues)
                {
                    if (tv.Tag == key)
                    {
                        line += (string.IsNullOrEmpty(tv.Value) ? this.ValidateCSVValue(tv.Notes) + separator : this.ValidateCSVValue(tv.Value) + separator);
                        totalTagValuesKeyContainedLoop++;
                        break;
                    }
                }
                // A key with no tag value keeps its column, empty, so later values stay under their titles.
                if (!element.TagValues.Exists(tv => tv.Tag == key)) { line += separator; totalTagValuesKeyContainedLoop++; }
            }
            // Every key has its column, so the trailing separator is removed. This assumes a
            // one-character separator. For example, "N;T;S;a;b;" becomes "N;T;S;a;b".
            line = (totalTagValuesKeyContained == totalTagValuesKeyContainedLoop ? line.Substring(0, line.Length - 1) : line);

            return line;
        }

        /**
         * Writes the CSV titles for every file that will be used to make the flat file.
         *
         */
        public bool WriteCSVTitles(Element element, string filePath, string separator)
        {
            this.cm.logger.Log("DEBUG", "start WriteCSVTitles", 0);

            try
            {
                // The fixed titles match the Name, Type and Stereotype columns that MakeCSVLine
                // writes first.
                string line = "Name" + separator + "Type" + separator + "Stereotype" + separator;
                int totalTagValuesKeyContained = element.TagValuesKey.Count;
                int totalTagValuesKeyContainedLoop = 0;
                foreach (string key in element.TagValuesKey)
                {
                    foreach (TagValue tv in element.TagValues)
                    {
                        if (tv.Tag == key)
                        {
                            // A matched tag's Tag equals the key, so in both branches the title is
                            // the key itself, quoted by ValidateCSVValue when needed.
                            line += (this.ValidateCSVValue(tv.Tag) + separator);
                            totalTagValuesKeyContainedLoop++;
                            break;
                        }
                    }
                    if (!element.TagValues.Exists(tv => tv.Tag == key)) { line += this.ValidateCSVValue(key) + separator; totalTagValuesKeyContainedLoop++; }
                }
                // As in MakeCSVLine, the trailing separator is dropped. With no keys, the header
                // is "Name;Type;Stereotype" for a ";" separator.
                line = (totalTagValuesKeyContained == totalTagValuesKeyContainedLoop ? line.Substring(0, line.Length - 1) : line);
                return this.WriteLineCSV(filePath, line);
            }
            catch (Exception e)
            {
                this.cm.logger.Log("ERROR", "WriteCSVTitles-Exception: " + e.ToString(), 0);
                return false;
            }
        }

        /**
         * Validate if a csv value is safe to be written in csv
         *  
         *
         * */
        public string ValidateCSVValue(string csvValue)
        {
            // Values containing ';', a tab or a line break are wrapped in single quotes. For
            // example, "a;b" becomes "'a;b'". Other characters pass through unchanged.
            if (csvValue.Contains(";") || csvValue.Contains("\t") || csvValue.Contains("\n") || csvValue.Contains("\r")) { csvValue = "'" + csvValue + "'"; }

            return csvValue;
        }

        /**
         * Gets the profile and stereotype separately.
         *
         */
        string[] GetProfileAndStereotype(string profileStereotype)
        {
            // Splitting on ':' turns "Profile::Table" into ["Profile", "", "Table"], so index 2
            // holds the stereotype. A value without "::" is stored straight into index 2. A null
            // or empty value leaves all three entries null. With "A::B::C" the array has five
            // entries, and index 2 is "B".
            string[] profileStereotypeArray = new string[3];
            if (!string.IsNullOrEmpty(profileStereotype))
            {
                if (profileStereotype.Contains("::"))
                {
                    profileStereotypeArray = profileStereotype.Split(':');
                }
                else
                {
                    profileStereotypeArray[2] = profileStereotype;
                }
            }

            return profileStereotypeArray;
        }

    }
}
