/*
 * Checks settings and logging without the broker, each case in a fresh temp folder. It covers
 * CopyData moving old values into a new config layout and the private OpenFile parser, reached by
 * reflection. It also covers the Logger's level filter.
 */
using SyncAWS.Core;
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace SyncAWS.Tests
{
    public class SettingsTests
    {
        static string Folder()
        {
            // The folder path ends in the separator, so callers add file names by plain
            // concatenation.
            string folder = Path.Combine(Path.GetTempPath(), "syncaws-" + Guid.NewGuid()) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public void CopyDataCarriesOldValuesIntoTheNewLayout()
        {
            string folder = Folder();
            File.WriteAllLines(folder + "old.config", new[] { "# old", "  # indented", "LOGGER_LEVEL = DEBUG", "MQ_PASSWORD=se=cret", "GONE = 1" });
            File.WriteAllLines(folder + "new.config", new[] { "# new layout", "", "  MQ_PASSWORD = guest", "LOGGER_LEVEL=INFO", "NEW_KEY = 5" });
            // The new file keeps its own comments, blank lines and order. A key found in the old
            // file takes the old value, with everything after the first '=' kept (se=cret), and is
            // rewritten as "KEY = value". Keys only in the new file keep their value, and keys
            // only in the old file, like GONE, are dropped.
            ConfigManager.CopyData(folder + "old.config", folder + "new.config");
            Assert.Equal(new[] { "# new layout", "", "MQ_PASSWORD = se=cret", "LOGGER_LEVEL = DEBUG", "NEW_KEY = 5" },
                File.ReadAllLines(folder + "new.config"));
        }

        [Fact]
        public void SettingsSkipCommentsKeepEqualsInValuesAndFailOnALineWithoutOne()
        {
            string file = Folder() + "syncawscloud.config";
            // A comment line, even an indented one, and a blank line are skipped, so MQ_USERNAME
            // keeps its default, guest. A value keeps the text after its first '=' and is trimmed.
            // An unknown key is ignored.
            File.WriteAllLines(file, new[] { "  # MQ_USERNAME = commented", "", "MQ_PASSWORD = pa=ss ", "MQ_PORT=5673", "UNKNOWN = 1" });
            var cm = new ConfigManager();
            MethodInfo openFile = typeof(ConfigManager).GetMethod("OpenFile", BindingFlags.NonPublic | BindingFlags.Instance);
            openFile.Invoke(cm, new object[] { file });
            Assert.Equal("guest", cm.MQ_USERNAME);
            Assert.Equal("pa=ss", cm.MQ_PASSWORD);
            Assert.Equal("5673", cm.MQ_PORT);

            // A line with no '=' has nothing after a separator to read, so parsing throws
            // IndexOutOfRangeException. Reflection's Invoke wraps it in TargetInvocationException.
            File.WriteAllLines(file, new[] { "MQ_PORT 5674" });
            var failure = Assert.Throws<TargetInvocationException>(() => openFile.Invoke(cm, new object[] { file }));
            Assert.IsType<IndexOutOfRangeException>(failure.InnerException);
        }

        [Fact]
        public void LoggerWritesOnlyTheTypesItsLevelAllows()
        {
            // Each pair is a level and the initials of the types it should write. ERROR writes
            // only errors, INFO adds info, and DEBUG writes all three. OFF writes none, and an
            // unknown level such as LOUD writes none but logs a warning about LOGGER_LEVEL.
            foreach (var (level, written) in new[] { ("ERROR", "E"), ("INFO", "EI"), ("DEBUG", "EID"), ("OFF", ""), ("LOUD", "") })
            {
                string folder = Folder();
                var logger = new Logger(folder, "30", "9.9", level);
                logger.Log("ERROR", "E");
                logger.Log("INFO", "I");
                logger.Log("DEBUG", "D");
                string file = folder + "log-" + DateTime.Now.ToString("yyyy-MM-dd") + ".log";
                // A missing file counts as an empty log, which is what OFF leaves.
                string log = File.Exists(file) ? File.ReadAllText(file) : "";
                foreach (string type in new[] { "ERROR", "INFO", "DEBUG" })
                    Assert.Equal(written.Contains(type.Substring(0, 1)), log.Contains("[" + type + "]: " + type.Substring(0, 1)));
                Assert.Equal(level == "LOUD", log.Contains("The attribute \"LOGGER_LEVEL\" in the .config is not valid"));
            }
        }
    }
}
