/*
 * Checks helper rules the agent's jobs rest on: expansion of path variables and joining of paths,
 * a tolerance when comparing timestamps, hashing of a present and a missing file, and the run
 * order of the runtime scheduler. Each test calls one helper directly. The exception is the
 * scheduler test, which registers three job stubs and waits while the scheduler runs them on its
 * own thread.
 */
using System;
using System.IO;
using System.Threading;
using ZalleTor.App.Base.Scheduler;
using ZalleTor.App.Base.Utility;
using Xunit;

namespace ZalleTor.Tests.AppBase
{
    /// <summary>Rules the download, storage and install jobs and the agent's scheduler rest on.</summary>
    public class UtilityTests
    {
        private static readonly string Sep = PathUtility.DIRECTORY_SEPARATOR;

        [Fact]
        public void PathUtility_ResolvesInstallPaths()
        {
            // Sets a process-wide environment variable so that %APPBASE_TEST_DIR% expands to
            // tools, while %default% is replaced by the second argument. The result is data, tools
            // and app joined by the separator.
            Environment.SetEnvironmentVariable("APPBASE_TEST_DIR", "tools");
            Assert.Equal("data" + Sep + "tools" + Sep + "app",
                PathUtility.ReplaceAllPathVariables("%default%" + Sep + "%APPBASE_TEST_DIR%" + Sep + "app", "data"));
            // A relative path from the package definition stays under the destination.
            Assert.Equal("dest" + Sep + "bin" + Sep + "a.exe", PathUtility.Combine("\"dest\"", Sep + Sep + "bin" + Sep + "a.exe"));
        }

        [Theory]
        [InlineData(null, null, true)]
        [InlineData(0.0, null, false)]
        [InlineData(0.0, 9.0, true)]
        [InlineData(0.0, -10.0, false)]
        public void CompareUtility_ToleratesUnder10Ms(double? first, double? second, bool expected)
        {
            // Each row gives millisecond offsets from one fixed instant. Two nulls count as equal
            // and one null does not. An offset of +9 ms falls inside the tolerance, while -10 ms
            // falls outside it.
            DateTime t = new DateTime(2024, 1, 1, 8, 0, 0, DateTimeKind.Utc);
            Assert.Equal(expected, CompareUtility.EqualsDateTimes(first.HasValue ? t.AddMilliseconds(first.Value) : (DateTime?)null,
                second.HasValue ? t.AddMilliseconds(second.Value) : (DateTime?)null));
        }

        [Fact]
        public void MD5Utility_HashesFile()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "abc");
            // The expected value is the lower-case hex MD5 digest of the file's bytes. After the
            // file is deleted, the helper returns null instead of throwing.
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", MD5Utility.GetFileHash(new FileInfo(file)));
            File.Delete(file);
            Assert.Null(MD5Utility.GetFileHash(new FileInfo(file)));
        }

        /// <summary>
        /// Job stub that counts its runs. Runs is increased with Interlocked because the scheduler
        /// calls Run on its own thread while the test reads the count. When Fails is set, Run
        /// throws after counting.
        /// </summary>
        private class Job : IScheduleJob
        {
            public int Runs;
            public bool RunAtStart { get; set; }
            public int PeriodInSeconds { get; set; }
            public bool Fails;
            public string Description => "test";
            public void Run()
            {
                Interlocked.Increment(ref Runs);
                if (Fails) throw new InvalidOperationException("job failed");
            }
        }

        [Fact]
        public void RuntimeScheduler_RunsJobsOnTime()
        {
            // Runs at start, has an hour-long period and throws. It must run exactly once, and its
            // exception must not stop the scheduler from running the other jobs.
            var atStart = new Job { RunAtStart = true, PeriodInSeconds = 3600, Fails = true };
            // Not run at start and given an hour-long period, so it never becomes due during the
            // test.
            var later = new Job { PeriodInSeconds = 3600 };
            // A period of 0 makes the job due on each pass after it has been planned.
            var periodic = new Job { PeriodInSeconds = 0 };
            // The counts are read only after the using block has disposed the scheduler.
            using (var scheduler = new RuntimeScheduler(1))
            {
                scheduler.Register(atStart);
                scheduler.Register(later);
                scheduler.Register(periodic);
                scheduler.Start();
                // The first pass only plans the periodic job; the next pass a second later runs it.
                for (int i = 0; i < 50 && periodic.Runs == 0; i++) Thread.Sleep(100);
            }
            // The wait above lasts at most 50 polls of 100 ms, about 5 s. In that time periodic
            // must have run at least once, atStart exactly once and later never.
            Assert.Equal(1, atStart.Runs);
            Assert.Equal(0, later.Runs);
            Assert.True(periodic.Runs > 0);
        }
    }
}
