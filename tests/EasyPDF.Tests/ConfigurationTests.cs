/*
 * Checks the process-wide Configuration singleton: saving to config.conf under the user's
 * application-data folder, setting many keys from several threads, clamping of
 * MaxDegreeOfParallelism and the fallback of PermanentStamps to the Misc JSON. Every test changes
 * the one shared instance, and some change the real file, so each puts the old values back in a
 * finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace EasyPDF.Tests
{
    public class ConfigurationTests
    {
        /// <summary>
        /// The file the save is expected to write; the tests read it back as key=value lines.
        /// </summary>
        private static readonly string ConfigFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PDFPlusPlus", "config.conf");

        [Fact]
        public void SavesSettingsToConfigConfButNotDefaults()
        {
            var config = Configuration.Instance;
            string before = config.getConfiguration("companyName");
            try
            {
                config.setConfigurations("companyName", "Acme");
                config.SaveConfiguration();
                Assert.Contains("companyName=Acme", File.ReadAllLines(ConfigFile));

                // Setting a key back to its default drops its line on the next save, while reading
                // it still returns the default.
                config.setConfigurations("companyName", "Firm"); // the built-in default
                config.SaveConfiguration();
                Assert.DoesNotContain(File.ReadAllLines(ConfigFile), l => l.StartsWith("companyName="));
                Assert.Equal("Firm", config.getConfiguration("companyName"));
            }
            finally
            {
                config.setConfigurations("companyName", before);
                config.SaveConfiguration();
            }
        }

        [Fact]
        public void SettingsSetFromSeveralThreadsAtOnceAreAllKept()
        {
            var config = Configuration.Instance;
            // 100,000 distinct keys, so that unsynchronised writes to the shared store would very
            // likely lose some.
            var keys = Enumerable.Range(0, 100000).Select(i => "parallel" + i).ToList();
            try
            {
                Parallel.ForEach(keys, k => config.setConfigurations(k, "set"));
                Assert.All(keys, k => Assert.Equal("set", config.getConfiguration(k)));
            }
            finally
            {
                // Sets each test key to null afterwards, so the keys do not linger as set in the
                // shared instance.
                keys.ForEach(k => config.setConfigurations(k, null));
            }
        }

        [Fact]
        public void MaxDegreeOfParallelismIsClamped()
        {
            var config = Configuration.Instance;
            string before = config.getConfiguration(nameof(Configuration.MaxDegreeOfParallelism));
            try
            {
                // Values above the processor count are cut down to it.
                config.MaxDegreeOfParallelism = 1000;
                Assert.Equal(Environment.ProcessorCount, config.MaxDegreeOfParallelism);
                // A stored 1 is raised to 2, unless the machine has a single processor, where the
                // processor-count cap wins and gives 1.
                config.setConfigurations(nameof(Configuration.MaxDegreeOfParallelism), "1");
                Assert.Equal(Math.Min(2, Environment.ProcessorCount), config.MaxDegreeOfParallelism);
                // A value that is not a number reads as 2.
                config.setConfigurations(nameof(Configuration.MaxDegreeOfParallelism), "many");
                Assert.Equal(2, config.MaxDegreeOfParallelism);
            }
            finally
            {
                config.setConfigurations(nameof(Configuration.MaxDegreeOfParallelism), before);
            }
        }

        [Fact]
        public void PermanentStampsComeFromMiscUnlessTheUserSetThem()
        {
            var config = Configuration.Instance;
            string misc = config.Misc, before = config.getConfiguration("permanentstamps");
            try
            {
                // With no user value, PermanentStamps reads the permanentstamps field of the Misc
                // JSON; text that does not parse gives false rather than an exception.
                config.setConfigurations("permanentstamps", null);
                config.Misc = "{\"permanentstamps\": true}";
                Assert.True(config.PermanentStamps);
                config.Misc = "not json";
                Assert.False(config.PermanentStamps);
                config.Misc = "{\"permanentstamps\": true}";
                // An explicit user setting wins over Misc, even when Misc says true.
                config.PermanentStamps = false;
                Assert.False(config.PermanentStamps);
            }
            finally
            {
                config.Misc = misc;
                // An empty read-back is treated as unset and restored as null, so the key falls
                // back to Misc again instead of holding an empty string.
                config.setConfigurations("permanentstamps", before == "" ? null : before);
            }
        }
    }
}
