/*
 * Tests for the process-wide LogWriter. Each in-process test points the writer's static settings
 * at a fresh temporary folder, queues entries, calls Flush, then polls today's file until an
 * expected line appears and checks its shape with string or regex matches. An expected line is the
 * date, the time with milliseconds, a bracketed thread id, the type letter and the message, each
 * separated by tabs, and error lines end with " => File: …, line: …". Two tests need their own
 * statics: one loads fresh copies of the assembly into separate AssemblyLoadContexts to race the
 * first access to Instance, and one runs the example as a child process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace MelviRix.Log.Tests
{
    /// <summary>
    /// LogWriter is one per process with static settings, so its in-process tests share this
    /// class, which xunit runs one test at a time.
    /// </summary>
    public class LogWriterTests
    {
        #region Helpers

        /// <summary>
        /// Read at each call, in the yyyy-MM-dd form the tests expect at the start of file names
        /// and of lines.
        /// </summary>
        private static string Today
        {
            get { return DateTime.Now.ToString("yyyy-MM-dd"); }
        }

        /// <summary>
        /// Points the writer at a new temporary folder, with no software name and a flush period
        /// long enough that only Flush or a full queue writes.
        /// </summary>
        private static string UseNewFolder()
        {
            // The trailing "/" is there because the tests build file paths by plain concatenation.
            // Each call makes a new unique folder, so no test reads lines left by another.
            string folder = Directory.CreateTempSubdirectory().FullName + "/";
            LogWriter.SetPath(folder, "Log.txt");
            // With an empty name the file is "<Today>_Log.txt", which is the path most tests
            // build.
            LogWriter.SetSoftwareName("");
            LogWriter.SetFlushPeriod(3600);
            return folder;
        }

        private static string[] SplitLines(string text)
        {
            // Trimming '\r' handles either line ending, and dropping empty entries keeps a
            // trailing newline from adding an empty last line.
            return text.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0).ToArray();
        }

        /// <summary>
        /// Polls the file for up to five seconds until one of its lines holds the given text.
        /// </summary>
        private static string[] WaitForLine(string path, string text)
        {
            string[] lines = new string[0];
            // 50 tries of 100 ms give up after about five seconds. The loop returns the last lines
            // it read even without a match, so the caller's assertion fails and shows what was
            // there.
            for (int i = 0; i < 50 && !lines.Any(l => l.Contains(text)); i++)
            {
                Thread.Sleep(100);
                try
                {
                    // FileNotFoundException and DirectoryNotFoundException both derive from
                    // IOException, so a file that does not exist yet is retried like a locked one.
                    lines = SplitLines(File.ReadAllText(path));
                }
                catch (IOException)
                {
                    // Not written yet, or still open for writing.
                }
            }
            return lines;
        }

        #endregion Helpers

        [Fact]
        public void WriteToLog_AfterFlush_WritesEachTypeAsOneLineInTodaysFile()
        {
            string file = UseNewFolder() + Today + "_Log.txt";

            foreach (EventLogEntryType type in Enum.GetValues<EventLogEntryType>())
            {
                LogWriter.Instance.WriteToLog(type, "entry " + type);
            }
            LogWriter.Instance.Flush();

            string[] lines = WaitForLine(file, "entry Warning");
            // "D2" pads to at least two digits, e.g. thread 7 becomes "07", matching "[07]" in the
            // line.
            string threadId = Environment.CurrentManagedThreadId.ToString("D2");
            foreach (string expected in new[] { "E\tentry Error", "I\tentry Information", "F\tentry FailureAudit", "S\tentry SuccessAudit", "W\tentry Warning" })
            {
                // "{{3}}" is escaped for string.Format, so the regex gets \d{3} for milliseconds.
                // The optional " => …" tail is there because error lines carry a call site, e.g.
                // "<date> 14:03:07.123\t[07]\tE\tentry Error => File: …".
                string pattern = string.Format(@"^{0} \d\d:\d\d:\d\d\.\d{{3}}\t\[{1}\]\t{2}( => .*)?$", Today, threadId, expected);
                Assert.Contains(lines, l => Regex.IsMatch(l, pattern));
            }
        }

        [Fact]
        public void SetSoftwareName_PrefixesTheFileName()
        {
            string folder = UseNewFolder();
            LogWriter.SetSoftwareName("App");

            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "named");
            LogWriter.Instance.Flush();

            Assert.Contains(WaitForLine(folder + "App_" + Today + "_Log.txt", "named"), l => l.EndsWith("\tI\tnamed"));
        }

        [Fact]
        public void WriteDebugLog_IsWrittenOnlyInDebugMode()
        {
            string file = UseNewFolder() + Today + "_Log.txt";

            LogWriter.SetMode(false);
            LogWriter.Instance.WriteDebugLog(EventLogEntryType.Information, "debug off");
            LogWriter.SetMode(true);
            LogWriter.Instance.WriteDebugLog(EventLogEntryType.Information, "debug on");
            // Switched off again before Flush so that later tests, which share this static mode,
            // start with it off.
            LogWriter.SetMode(false);
            LogWriter.Instance.Flush();

            string[] lines = WaitForLine(file, "debug on");
            Assert.Contains(lines, l => l.EndsWith("\tI\tdebug on"));
            Assert.DoesNotContain(lines, l => l.Contains("debug off"));
        }

        [Fact]
        public void WriteToLog_Exception_WritesMessageAndStackTraceAsErrors()
        {
            string file = UseNewFolder() + Today + "_Log.txt";
            // Gets this source file's path, which the writer is expected to report for both error
            // lines.
            string thisFile = new StackFrame(true).GetFileName();
            Exception caught = null;

            try
            {
                throw new InvalidOperationException("boom");
            }
            catch (Exception e)
            {
                caught = e;
                LogWriter.Instance.WriteToLog(e);
            }
            LogWriter.Instance.Flush();

            // The stack trace is the second of the two entries logged for the exception.
            string[] lines = WaitForLine(file, caught.StackTrace);
            Assert.Contains(lines, l => l.Contains("\tE\tboom => File: " + thisFile + ", line: "));
            Assert.Contains(lines, l => l.Contains("\tE\t" + caught.StackTrace + " => File: " + thisFile + ", line: "));
        }

        [Fact]
        public void WriteToLog_Error_EndsWithTheCallSite()
        {
            string file = UseNewFolder() + Today + "_Log.txt";
            // The Error call is two source lines below this frame, so the expected line is this
            // frame's line plus 2. Moving either statement breaks the test.
            StackFrame here = new StackFrame(true);

            LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "with call site");
            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "without call site");
            LogWriter.Instance.Flush();

            string[] lines = WaitForLine(file, "\tI\twithout call site");
            string callSite = string.Format(" => File: {0}, line: {1}", here.GetFileName(), here.GetFileLineNumber() + 2);
            Assert.Contains(lines, l => l.EndsWith("\tE\twith call site" + callSite));
            Assert.Contains(lines, l => l.EndsWith("\tI\twithout call site"));
        }

        [Fact]
        public void WithoutFlush_WritesOnceThePeriodPassesOrThirtyAreQueued()
        {
            string file = UseNewFolder() + Today + "_Log.txt";

            // This entry is queued while the period is an hour, and nothing calls Flush. Lowering
            // the period to one second is then expected to write it within the five-second wait.
            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "after period");
            LogWriter.SetFlushPeriod(1);
            Assert.Contains(WaitForLine(file, "after period"), l => l.EndsWith("\tI\tafter period"));

            LogWriter.SetFlushPeriod(3600);
            // With the period back at an hour, the test expects the thirtieth queued entry to
            // trigger a write on its own.
            for (int i = 0; i < 30; i++)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "queued " + i);
            }
            Assert.Contains(WaitForLine(file, "queued 29"), l => l.EndsWith("\tI\tqueued 29"));
        }

        [Fact]
        public void LogAppendedEvent_GetsEachEntryAsItIsQueued()
        {
            string file = UseNewFolder() + Today + "_Log.txt";
            LogWriter writer = LogWriter.Instance;
            List<string> appended = new List<string>();
            // Held in a variable so that the same delegate can be removed. Removing it before
            // Flush shows that it runs when entries are queued, not when they are written.
            LogAppendedHandler handler = appendedLog => appended.Add(appendedLog.GetMessage());

            LogWriter.LogAppendedEvent += handler;
            writer.WriteToLog(EventLogEntryType.Information, "first");
            writer.WriteToLog(EventLogEntryType.Warning, "second");
            LogWriter.LogAppendedEvent -= handler;
            writer.Flush();

            string[] lines = WaitForLine(file, "second");
            Assert.Equal(2, appended.Count);
            // Each message passed to the handler must equal a whole line in the file.
            Assert.All(appended, message => Assert.Contains(message, lines));
        }

        [Fact]
        public void Instance_FirstAccessFromManyThreads_CreatesOneWriter()
        {
            // All ten copies share this folder, so they append to one file.
            string folder = Directory.CreateTempSubdirectory().FullName + "/";

            // Each new copy of the library has statics of its own, so eight threads race on the
            // first access to its Instance, and FinalizeLog follows at once.
            for (int copy = 0; copy < 10; copy++)
            {
                // A fresh context loads a separate copy of the assembly with statics of its own,
                // and its types can only be reached by reflection.
                Type writerType = new AssemblyLoadContext(null).LoadFromAssemblyPath(typeof(LogWriter).Assembly.Location).GetType(typeof(LogWriter).FullName);
                writerType.GetMethod("SetPath").Invoke(null, new object[] { folder, "Log.txt" });
                PropertyInfo instance = writerType.GetProperty("Instance");
                // The barrier releases all eight tasks together. LongRunning gives each task its
                // own thread, so all eight can wait at the barrier without relying on the thread
                // pool to grow.
                Barrier barrier = new Barrier(8);
                Task.WaitAll(Enumerable.Range(0, 8).Select(i => Task.Factory.StartNew(() =>
                {
                    barrier.SignalAndWait();
                    return instance.GetValue(null);
                }, TaskCreationOptions.LongRunning)).ToArray());
                ((dynamic)instance.GetValue(null)).FinalizeLog();
            }

            string[] lines = SplitLines(File.ReadAllText(folder + Today + "_Log.txt"));
            // Each copy should add exactly one "Log created" line. A second writer created in any
            // copy would add another.
            Assert.Equal(10, lines.Count(l => l.Contains("\tLog created for Application:")));
        }

        /// <summary>
        /// FinalizeLog ends writing for the whole process, so the example runs it in a child process.
        /// </summary>
        [Fact]
        public void Example_FinalizeLog_WritesEverythingQueuedAfterTheCreatedLine()
        {
            // The "logs/" subfolder does not exist yet, so the example's writer has to create it.
            string folder = Directory.CreateTempSubdirectory().FullName + "/logs/";
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "MelviRix.Log.Example.dll"));
            start.ArgumentList.Add(folder);

            string[] printed;
            using (Process example = Process.Start(start))
            {
                // Reading stdout to the end before WaitForExit keeps a full pipe from blocking the
                // child.
                printed = SplitLines(example.StandardOutput.ReadToEnd());
                example.WaitForExit();
            }

            string[] written = SplitLines(File.ReadAllText(folder + "Example_" + Today + "_Log.txt"));
            Assert.EndsWith("\tI\tLog created for Application:MelviRix.Log.Example, Version:1.0.0.0", written[0]);
            // 7 lines: the created line, three WriteToLog entries, one debug entry written with
            // debug mode on, and two lines (message and stack trace) for the exception.
            Assert.Equal(7, written.Length);
            // The example subscribes to the event before first touching Instance, so even the
            // created line is printed, and stdout should match the file line for line.
            Assert.Equal(printed, written);
        }
    }
}
