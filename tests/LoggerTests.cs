/*
 * Checks the logger, whose instances all write to one log file per day in the local application
 * data folder. It covers entry and exit records with parameter values, concurrent writes from two
 * instances, and writing after another instance has been disposed.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using CustomLogger;
using Xunit;

namespace Tests
{
    public class LoggerTests
    {
        static string TodaysLog()
        {
            // The daily file name is the current date formatted as ddMMMyyyy.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalneRio", "Log", DateTime.Now.ToString("ddMMMyyyy") + ".txt");
        }

        [Fact]
        public void EntryWithMixedParametersLandsInTodaysLog()
        {
            string emailId = "user@example.org";
            int deviceId = 42;
            ILogger logger = new Logger();
            // Parameters are passed as lambdas; the log must show emailId by its captured variable
            // name with its value, and deviceId as a value line.
            logger.OnFunctionEntry(MethodBase.GetCurrentMethod(), () => emailId, () => deviceId);
            logger.OnFunctionExit(MethodBase.GetCurrentMethod(), "exit message");
            ((IDisposable)logger).Dispose();

            string log = File.ReadAllText(TodaysLog());
            Assert.Contains("emailId :user@example.org", log);
            Assert.Contains("value is  :42", log);
            Assert.Contains("exit message", log);
        }

        [Fact]
        public void TwoInstancesWritingOnTwoThreadsLoseNoEntry()
        {
            string marker = "thread entry " + Guid.NewGuid();
            var threads = new Thread[2];
            // Each of the two threads uses its own instance and writes 2000 records, so exactly
            // 4000 whole marker lines must be found.
            for (int t = 0; t < threads.Length; t++)
            {
                var logger = new Logger();
                threads[t] = new Thread(() =>
                {
                    for (int i = 0; i < 2000; i++)
                        logger.OnFunctionExit(MethodBase.GetCurrentMethod(), marker);
                });
            }
            foreach (var thread in threads) thread.Start();
            foreach (var thread in threads) thread.Join();
            // The log is read only after an instance has been disposed, the same order the other
            // tests keep.
            new Logger().Dispose();
            Assert.Equal(4000, File.ReadAllLines(TodaysLog()).Count(line => line == "   Parameterinfo :" + marker));
        }

        [Fact]
        public void WritingAfterAnotherInstanceClosedTheSharedFileReopensIt()
        {
            var first = new Logger();
            var second = new Logger();
            // The first instance closes the shared file, and the second must still get its
            // exception record into the log.
            first.Dispose();
            string marker = "after dispose " + Guid.NewGuid();
            second.OnException(MethodBase.GetCurrentMethod(), new InvalidOperationException(marker));
            second.Dispose();
            Assert.Contains(marker, File.ReadAllText(TodaysLog()));
        }
    }
}
