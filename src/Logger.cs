/*
 * Appends timestamped lines, each tagged with the version, to one log file per day in logFolder,
 * filtered by LOGGER_LEVEL. At ERROR only ERROR entries are written, and at INFO both ERROR and
 * INFO entries. At DEBUG every entry is written, and at OFF or any unrecognised value nothing is.
 * The constructor stores the settings once and writes an error line when the level is not one of
 * the four known values. DeleteOlder prunes the folder by file creation time, using the configured
 * day count.
 */
using System;
using System.IO;

namespace SyncAWS.Core
{
    public class Logger
    {
        private string logFolder;
        private string DELETE_OLDER_THAN_DAYS;
        private string VERSION;
        private string LOGGER_LEVEL;

        public Logger(string logFolder, string DELETE_OLDER_THAN_DAYS,string VERSION, string LOGGER_LEVEL)
        {
            this.logFolder = logFolder;
            this.DELETE_OLDER_THAN_DAYS = DELETE_OLDER_THAN_DAYS;
            this.VERSION = VERSION;
            this.LOGGER_LEVEL = LOGGER_LEVEL;

            MessageLoggerlevel();
        }

        public void Log(string logType, string textToLog, int counter=0)
        {
            try
            {
                // logFolder is joined to the file name without a separator, so it must end with
                // one. The name follows the pattern log-yyyy-MM-dd.log, and a new file starts each
                // calendar day.
                string logFile = this.logFolder + "log-" + DateTime.Now.ToString("yyyy-MM-dd") + ".log";

                if (LOGGER_LEVEL=="ERROR")
                {
                    if (logType == "ERROR")
                    {
                        using (StreamWriter w = new StreamWriter(logFile, true))
                        {
                            // The format string ends with a space, so a line reads "V.<VERSION>
                            // yyyy-MM-dd HH:mm:ss [ERROR]: text".
                            w.WriteLine("V." + this.VERSION + " " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + "[" + logType + "]: " + textToLog);
                            w.Close();
                        }
                    }
                }else if(LOGGER_LEVEL == "INFO"){
                    if(logType=="ERROR" || logType == "INFO")
                    {
                        using (StreamWriter w = new StreamWriter(logFile, true))
                        {
                            w.WriteLine("V."+this.VERSION+" " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + "[" + logType + "]: " + textToLog);
                            w.Close();
                        }
                    }
                }else if(LOGGER_LEVEL == "DEBUG")
                {
                    using (StreamWriter w = new StreamWriter(logFile, true))
                    {
                        w.WriteLine("V." + this.VERSION + " " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + "[" + logType + "]: " + textToLog);
                        w.Close();
                    }
                }
            }
            catch (IOException)
            {
                // An IOException, such as the file being held open by another writer, triggers a
                // recursive retry with counter raised by one. After ten retries the entry is
                // dropped silently. Exceptions of any other type are not caught here.
                if(counter < 10)
                {
                    Log(logType, textToLog, counter + 1);
                }
            }
        }

        public void DeleteOlder()
        {
            foreach (var existingFile in Directory.GetFiles(this.logFolder))
            {
                FileInfo fileInfo = new FileInfo(existingFile);
                // With DELETE_OLDER_THAN_DAYS set to "7", the cutoff is now minus seven days and
                // every older file in the folder is deleted, whatever its name. A non-numeric
                // setting makes int.Parse throw, and nothing here catches it.
                if (fileInfo.CreationTime < DateTime.Now.AddDays(-int.Parse(DELETE_OLDER_THAN_DAYS)))
                    fileInfo.Delete();
            }
        }

        private void MessageLoggerlevel()
        {
            string logFile = this.logFolder + "log-" + DateTime.Now.ToString("yyyy-MM-dd") + ".log";

            // This check runs only at construction. The line is written whatever the level,
            // because Log itself would write nothing for an unknown level.
            if (!(LOGGER_LEVEL == "ERROR" || LOGGER_LEVEL == "INFO" || LOGGER_LEVEL=="DEBUG" || LOGGER_LEVEL == "OFF"))
            {
                using (StreamWriter w = new StreamWriter(logFile, true))
                {
                    w.WriteLine("V." + this.VERSION + " " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + " [ERROR]: The attribute \"LOGGER_LEVEL\" in the .config is not valid");
                    w.Close();
                }
            }
            
        }
    }
}
