/*
 * Reads settings from the test assembly's config through Config. It checks that Log takes its mode
 * and console provider from there, filters by mode, and formats messages and exceptions, and it
 * tests LogToFile's rollover. These tests use the static Log state, so the class sits in an xUnit
 * collection, and tests in one collection do not run in parallel with each other.
 */
using System;
using System.IO;
using System.Threading;
using UtilsLib;
using Xunit;

namespace Tests
{
    [Collection("Log")]
    public class LogConfigTests
    {
        [Fact]
        public void ConfigReadsTheAssemblyConfigWithDefaultsForMissingOrBadValues()
        {
            Assert.Equal(42, Config.Setting("Test.Number", 1));
            Assert.True(Config.Setting("Test.Flag", false));
            // Test.Bad holds "x42". A string setting returns it as it is, but an int setting
            // cannot parse it and falls back to its default 7.
            Assert.Equal("x42", Config.Setting("Test.Bad", "d"));
            Assert.Equal(7, Config.Setting("Test.Bad", 7));
            Assert.Equal("d", Config.Setting("Test.Missing", "d"));
            int n = 5;
            // The ref form returns whether the key was found; when it was, the value is written
            // into n.
            Assert.False(Config.Setting("Test.Missing", ref n));
            Assert.True(Config.Setting("Test.Number", ref n));
            Assert.Equal(42, n);
            LogType mode = LogType.Level_None;
            // The lowercase level_verbose from the config still maps to Level_Verbose with this
            // call.
            Assert.True(Config.Setting("Log.Mode", true, ref mode));
            Assert.Equal(LogType.Level_Verbose, mode);
        }

        [Fact]
        public void LogStartsFromTheConfiguredSettingsAndFiltersByMode()
        {
            // Log.To=console and Log.Mode=level_verbose come from App.config.
            Assert.Equal(LogType.Level_Verbose, Log.LogMode);
            Assert.IsType<LogToConsole>(Log.LogProvider[0]);

            // The console provider is read through Console.Out; other tests may log meanwhile.
            var writer = new StringWriter();
            // Console.Out is restored in finally so that a failing write cannot leave later code
            // writing into this StringWriter.
            TextWriter old = Console.Out;
            Console.SetOut(writer);
            try
            {
                Log.Write(LogType.Verbose, "shown {0}", 1);
                Log.Write(LogType.Detail, "hidden");
                // Without format arguments the braces pass through as written.
                Log.Write(LogType.Error, "{braces} kept");
                // The full call-site stack follows the messages (short traces keep Windows' numbered lines only).
                Log.LogShortStackTrace = false;
                Log.Write("context: ", new InvalidOperationException("outer", new ArgumentException("inner")));
            }
            finally
            {
                Console.SetOut(old);
                Log.LogShortStackTrace = true;
            }
            string text = writer.ToString();
            Assert.Contains(" shown 1" + Environment.NewLine, text);
            Assert.DoesNotContain("hidden", text);
            Assert.Contains(" ER:{braces} kept" + Environment.NewLine, text);
            Assert.Contains("EX:context: outer\r\ninner\r\n", text);
            // The test's own method name appears because the full stack trace was logged.
            Assert.Contains("LogStartsFromTheConfiguredSettingsAndFiltersByMode", text);
        }

        [Fact]
        public void LogToFileRollsOverToOneBackup()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var log = new LogToFile(Path.Combine(dir, "roll.txt"));
            // The first line alone passes the 10-byte limit.
            log.MaxFileSize = 10;
            log.MaxFileSize_Period = 1;
            log.Write(LogType.Normal, "first line over ten bytes");
            // The pause lets the size check period run out, so the second write moves roll.txt to
            // roll.bak and starts a new file.
            Thread.Sleep(20);
            log.Write(LogType.Normal, "second");
            Assert.Equal("first line over ten bytes\r\n", File.ReadAllText(Path.Combine(dir, "roll.bak")));
            Assert.Equal("second\r\n", File.ReadAllText(Path.Combine(dir, "roll.txt")));
            Directory.Delete(dir, true);
        }
    }
}
