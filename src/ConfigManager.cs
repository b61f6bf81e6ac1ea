/*
 * Holds the service's settings as public fields and fills them once, in the constructor, from two
 * files in the installation directory. The first is a key=value text file parsed line by line
 * through ProcessLine. The second is a JSON file whose Connections entries become the CONNECTIONS
 * map. Fields that the text file does not name keep their declared value, or null, and a later
 * line for a key overrides an earlier one. The Logger is built last from the loaded values, so
 * while the files are read, errors go to a log file on the desktop. CopyData is a separate static
 * helper that carries values from an old key=value file into a new one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Resources;

namespace SyncAWS.Core
{
    public class ConfigManager
    {
        /// <summary>
        /// Set from the application base directory. Both configuration files and the logs folder
        /// are located relative to it.
        /// </summary>
        public string INSTALLATION_PATH;
        public Logger logger;
        /// <summary>
        /// Starts false, and this class never changes it.
        /// </summary>
        public bool LICENSED = false;

        /// <summary>
        /// These settings are stored as the trimmed text from the config file; nothing here parses
        /// them into numbers or other types.
        /// </summary>
        public string OPERATION_MODE;
        public string CSV_GENERATION_FOLDER;
        public string DELETE_OLDER_THAN_DAYS;
        public string LOGGER_LEVEL;              // "INFO" "DEBUG"
        public string LOG_PULLER_INTERVAL_IN_MIN;    // 5 
        public string DELTA_TIMER_IN_MIN;            // 5 
        // MQ Parameters
        public string MQ_AUTH_TYPE;
        public string MQ_USERNAME;
        public string MQ_PASSWORD;
        public string MQ_VIRTUALHOST;
        public string MQ_HOSTNAME;
        public string MQ_PORT;
        // AWS CONNECTION ACCESSES AND PROFILES
        public Dictionary<string, Dictionary<string, string>> CONNECTIONS;
        /// <summary>
        /// Neither the Athena clients nor their start time are assigned in this class.
        /// </summary>
        public Dictionary<string, Amazon.Athena.AmazonAthenaClient> ATHENA_CLIENTS;
        public DateTime ATHENA_CLIENTS_TIME_START;
        // CONSTANTS
        public string PRODUCT_NAME = "SyncAWS"; 
        /// <summary>
        /// Passed to the Logger when the constructor creates it.
        /// </summary>
        public string VERSION = "1.3.0";
        /// <summary>
        /// Only a file name here. The constructor turns it into a path on the current user's
        /// desktop, which DefaultLog appends to.
        /// </summary>
        private string defaultLogFile = "SyncAWSLog.txt";

        /// <summary>
        /// Day before month, with a 24-hour clock.
        /// </summary>
        public string DEFAULT_TIMESTAMP_FORMAT = "dd/MM/yyyy HH:mm:ss";
        /***
         * MQ DEFINITIONS
         * 
         */
        public string MQ_EXCHANGE_NAME = "PrileVanExchange";
        /// <summary>
        /// These queue and routing-key defaults, like the exchange name above, are replaced when
        /// the config file has a line with the same key.
        /// </summary>
        public string MQ_INTEGRATION_QUEUE_NAME = "PrileVan_IntegrationQueue";
        public string MQ_SYNCPROXY_QUEUE_NAME = "PrileVan_SyncProxyQueue";
        public string MQ_SYNCAWS_QUEUE_NAME = "PrileVan_SyncAWSQueue";
        public string MQ_TRACEABILITY_QUEUE_NAME = "PrileVan_TraceabilityQueue";
        public string MQ_LOGPULLER_QUEUE_NAME = "PrileVan_LogPullerQueue";
        public string MQ_INTEGRATION_ROUTING_KEY = "PrileVan_Integration";
        public string MQ_SYNCPROXY_ROUTING_KEY = "PrileVan_SyncProxy";
        public string MQ_SYNCAWS_ROUTING_KEY = "PrileVan_SyncAWS";
        public string MQ_TRACEABILITY_ROUTING_KEY = "PrileVan_Traceability";
        public string MQ_LOGPULLER_ROUTING_KEY = "PrileVan_LogPuller";
        /// <summary>
        /// Raw text of the LICENSE line, or null when the file has none.
        /// </summary>
        public string LICENSE;

        /// <summary>
        /// Full paths of the key=value file and the JSON connections file, both set in the
        /// constructor.
        /// </summary>
        private string ConfigFile;
        private string ConnAWSFile;

        public ConfigManager()
        {
            // This must run before OpenFile, because DefaultLog writes to this path if reading the
            // config fails.
            defaultLogFile = Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + "\\" + defaultLogFile;
            INSTALLATION_PATH = AppDomain.CurrentDomain.BaseDirectory;   // get project execution path
            ConfigFile = INSTALLATION_PATH + "\\syncawscloud.config";
            ConnAWSFile = INSTALLATION_PATH + "\\awsconnection.config";
            this.OpenFile(ConfigFile);
            // Runs only after OpenFile has succeeded. Exceptions from reading or parsing the JSON
            // file are not caught here, so they end the constructor without being logged.
            this.GetAWSConnectionElements(ConnAWSFile);
            // The logger is created only after both files are read, so an error from OpenFile
            // goes to DefaultLog instead, and then ends the constructor.
            this.logger = new Logger(INSTALLATION_PATH + "\\logs\\", DELETE_OLDER_THAN_DAYS, this.VERSION, this.LOGGER_LEVEL);
            this.logger.Log("INFO", "ConfigManager initialized successfully", 0);
        }

        /// <summary>
        /// Reads the file to its end, passing each trimmed line to ProcessLine. Because fields are
        /// assigned in file order, the last line for a repeated key wins.
        /// </summary>
        private void OpenFile(string file)
        {
            try
            {
                string line;
                using (StreamReader sr = new StreamReader(file))
                {
                    line = sr.ReadLine();
                    while (line != null)
                    {
                        // Trimming first lets indented comments and whitespace-only lines be
                        // skipped by ProcessLine.
                        line = line.Trim();
                        this.ProcessLine(line);
                        line = sr.ReadLine();
                    }
                    sr.Close();
                }
            }
            catch (Exception e)
            {
                string message = "When opening configuration file: " + e.Message + " | " + e.StackTrace;
                if (this.logger != null)
                {
                    this.logger.Log("ERROR", message, 0);
                }
                else
                {
                    this.DefaultLog(message);
                }
                // The service does not start without its settings.
                throw;
            }
        }

        private void ProcessLine(string line)
        {
            // Blank lines and lines starting with "#" are skipped. Every other line must contain
            // '=', otherwise items[1] throws and OpenFile fails.
            if (!line.Equals("") && !line.StartsWith("#"))
            {
                // Splitting into at most two parts keeps any further '=' in the value. For
                // example, "LICENSE = ab=cd" gives key "LICENSE" and value "ab=cd".
                string[] items = line.Split(new char[] { '=' }, 2);
                string key = items[0];
                string value = items[1];

                key = key.Trim();
                value = value.Trim();

                // Keys are matched case-sensitively. A key not listed here is ignored without any
                // message.
                switch (key)
                {
                    case "OPERATION_MODE":
                        {
                            OPERATION_MODE = value;
                            break;
                        }
                    case "CSV_GENERATION_FOLDER":
                        {
                            CSV_GENERATION_FOLDER = value;
                            break;
                        }
                    case "DELETE_OLDER_THAN_DAYS":
                        {
                            DELETE_OLDER_THAN_DAYS = value;
                            break;
                        }
                    case "LOGGER_LEVEL":
                        {
                            LOGGER_LEVEL = value;
                            break;
                        }

                    case "LOG_PULLER_INTERVAL_IN_MIN":
                        {
                            LOG_PULLER_INTERVAL_IN_MIN = value;
                            break;
                        }
                            
                    case "DELTA_TIMER_IN_MIN":
                        {
                            DELTA_TIMER_IN_MIN = value;
                            break;
                        }
                    case "MQ_AUTH_TYPE":
                        {
                            MQ_AUTH_TYPE = value;
                            break;
                        }
                    case "MQ_VIRTUALHOST":
                        {
                            MQ_VIRTUALHOST = value;
                            break;
                        }
                    case "MQ_HOSTNAME":
                        {
                            MQ_HOSTNAME = value;
                            break;
                        }
                    case "MQ_PORT":
                        {
                            MQ_PORT = value;
                            break;
                        }
                    case "MQ_USERNAME":
                        {
                            MQ_USERNAME = value;
                            break;
                        }
                    case "MQ_PASSWORD":
                        {
                            MQ_PASSWORD = value;
                            break;
                        }
                    case "MQ_EXCHANGE_NAME":
                        {
                            MQ_EXCHANGE_NAME = value;
                            break;
                        }
                    case "MQ_INTEGRATION_QUEUE_NAME":
                        {
                            MQ_INTEGRATION_QUEUE_NAME = value;
                            break;
                        }
                    case "MQ_SYNCPROXY_QUEUE_NAME":
                        {
                            MQ_SYNCPROXY_QUEUE_NAME = value;
                            break;
                        }
                    case "MQ_SYNCAWS_QUEUE_NAME":
                        {
                            MQ_SYNCAWS_QUEUE_NAME = value;
                            break;
                        }
                    case "MQ_TRACEABILITY_QUEUE_NAME":
                        {
                            MQ_TRACEABILITY_QUEUE_NAME = value;
                            break;
                        }
                    case "MQ_LOGPULLER_QUEUE_NAME":
                        {
                            MQ_LOGPULLER_QUEUE_NAME = value;
                            break;
                        }
                    case "MQ_SYNCPROXY_ROUTING_KEY":
                        {
                            MQ_SYNCPROXY_ROUTING_KEY = value;
                            break;
                        }
                    case "MQ_SYNCAWS_ROUTING_KEY":
                        {
                            MQ_SYNCAWS_ROUTING_KEY = value;
                            break;
                        }
                    case "MQ_INTEGRATION_ROUTING_KEY":
                        {
                            MQ_INTEGRATION_ROUTING_KEY = value;
                            break;
                        }
                    case "MQ_TRACEABILITY_ROUTING_KEY":
                        {
                            MQ_TRACEABILITY_ROUTING_KEY = value;
                            break;
                        }
                    case "MQ_LOGPULLER_ROUTING_KEY":
                        {
                            MQ_LOGPULLER_ROUTING_KEY = value;
                            break;
                        }
                    case "LICENSE":
                        {
                            this.LICENSE = value;
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Returns the first line of the file, or null for an empty file. On an error, it returns
        /// an empty string and logs it. Because it uses logger, it must be called after the
        /// constructor has finished.
        /// </summary>
        public string OpenFileOneLine(string file)
        {
            string value = "";

            try
            {
                string line;
                StreamReader sr = new StreamReader(file);
                line = sr.ReadLine();
                value = line;
                sr.Close();
            }
            catch (Exception e)
            {
                this.logger.Log("ERROR", "When opening configuration file: " + e.Message + " | " + e.StackTrace, 0);
            }

            return value;
        }

        /// <summary>
        /// Writes to the desktop log file, for errors raised before the Logger exists. Each line is
        /// prefixed with a timestamp and "[ERROR]".
        /// </summary>
        private void DefaultLog(string textToLog)
        {
            using (StreamWriter writer = new StreamWriter(this.defaultLogFile, true))
            {
                writer.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + "[ERROR]: " + textToLog);
            }
        }

        /// <summary>
        /// Rewrites the file at newConfigFilePath in place, keeping its layout but taking values
        /// from the old file. Keys found in both files get the old value, keys found only in the
        /// new file keep their line, and keys found only in the old file are dropped. For example,
        /// an old line "LOGGER_LEVEL=DEBUG" and a new line "  LOGGER_LEVEL = INFO" produce
        /// "LOGGER_LEVEL = DEBUG".
        /// </summary>
        public static void CopyData(string oldConfigFilePath, string newConfigFilePath)
        {
            string[] lines = System.IO.File.ReadAllLines(oldConfigFilePath);
            Dictionary<string, string> keyValues = new Dictionary<string, string>();
            List<string> newFile = new List<string>();

            // Automatically read current config
            foreach (string line in lines)
            {
                // As in OpenFile, lines are trimmed before the comment check.
                if (!line.Trim().Equals("") && !line.Trim().StartsWith("#"))
                {
                    string key = null;
                    string value = null;

                    // Each non-comment line of the old file must contain '='; otherwise items[1]
                    // throws before anything is written.
                    string[] items = line.Split(new Char[] { '=' }, 2);
                    key = items[0];
                    value = items[1];

                    key = key.Trim();
                    value = value.Trim();

                    // A repeated key keeps its last value, as in OpenFile.
                    keyValues[key] = value;
                }
            }

            // Automatically generate new Config File
            foreach (string line in System.IO.File.ReadAllLines(newConfigFilePath))
            {
                // Lines are written back trimmed, so the indentation of comment and blank lines in
                // the new file is not kept.
                string lineVerified = line.Trim();

                // if the line is empty or comment append the line
                if (lineVerified.Equals("") || lineVerified.StartsWith("#"))
                {
                    newFile.Add(lineVerified);
                    continue;
                }

                // get the key of the key=value split by =
                string key = lineVerified.Split(new Char[] { '=' }, 2)[0];
                key = key.Trim();
                // Validate if the key is contained in the old file to get its value
                if (keyValues.ContainsKey(key))
                {
                    // Replaced lines are always written as "key = value", whatever spacing either
                    // file used.
                    newFile.Add(key + " = " + keyValues[key]);
                }
                else
                {
                    newFile.Add(lineVerified);
                }
            }
            System.IO.File.WriteAllLines(newConfigFilePath, newFile);
        }

        // JSON CONNECTIONS FILE PROCESSING 

        private void GetAWSConnectionElements(string pathtext)
        {
            // The JSON must have a Connections array. Each entry gives NAME, which becomes the
            // outer key, and six properties stored under the inner keys accessKey, secretKey,
            // region, bucketS3, roleArn and externalId.
            string readText = System.IO.File.ReadAllText(pathtext);
            dynamic input = Newtonsoft.Json.JsonConvert.DeserializeObject(readText);
            Dictionary<string, Dictionary<string, string>> connections = new Dictionary<string, Dictionary<string, string>>();

            foreach (var data in input.Connections)
            {
                Dictionary<string, string> connectionProperties = new Dictionary<string, string>();

                connectionProperties.Add("accessKey", (string)data.ACCESS_KEY);
                connectionProperties.Add("secretKey", (string)data.SECRET_KEY);
                connectionProperties.Add("region", (string)data.REGION);
                connectionProperties.Add("bucketS3", (string)data.BUCKET_S3);
                connectionProperties.Add("roleArn", (string)data.ROLE_ARN);
                connectionProperties.Add("externalId", (string)data.EXTERNAL_ID);
                // Dictionary.Add throws on a repeated NAME, and that exception leaves the
                // constructor.
                connections.Add((string)data.NAME, connectionProperties);
            }
            // CONNECTIONS is assigned only after every entry has been read, so a failure part way
            // through leaves it unset.
            this.CONNECTIONS = connections;
        }
    }

}
